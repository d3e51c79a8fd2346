/*
 * Small holders for dynamic group statements: StatementOperation ties a basic operation to a
 * Statement, and FieldValue ties a Field to a string value.
 */
using DalleRex.CommonData;

namespace DalleRex.DataBaseLibrary.DynamicGroups
{
    public class StatementOperation
    {
        public BasicOperationType BasicOperation { get; set; }
        /// <summary>
        /// The statement is fixed at construction; only the operation can change later.
        /// </summary>
        public Statement Statement { get; private set; }

        public StatementOperation(BasicOperationType operation, Statement statement)
        {
            this.BasicOperation = operation;
            this.Statement = statement;
        }
    }

    public class FieldValue
    {
        public Field Field { get; set; }
        public string Value { get; set; }

        public FieldValue(Field field, string value)
        {
            this.Field = field;
            this.Value = value;
        }
    }
}
