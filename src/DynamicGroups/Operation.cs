namespace DalleRex.DataBaseLibrary.DynamicGroups
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Defines an operation for a selected field and an explicit value
    /// It also defines the inverse operation, the opposite of the operation,
    /// as well as a translated name to display to the user
    /// </summary>
    public class Operation
    {
        public OperationType OperationType { get; private set; }

        public bool InverseOperation { get; private set; }

        public string TranslatedName { get; private set; }

        /// <summary>
        /// Initializes the operation
        /// </summary>
        /// <param name="type">The operation type to be used</param>
        /// <param name="inverseOperation">The opposite of the operation type</param>
        /// <param name="translatedName">The name to display to the user</param>
        public Operation(OperationType type, bool inverseOperation, string translatedName)
        {
            this.OperationType = type;
            this.InverseOperation = inverseOperation;
            this.TranslatedName = translatedName;
        }

        /// <summary>
        /// Gets a list of all possible operations
        /// </summary>
        /// <returns>List of possible operations</returns>
        public static List<Operation> GetOperations()
        {
            return new List<Operation>()
			{
				new Operation(OperationType.Contains,false,DynamicGroupsLanguage.srContains),
				new Operation(OperationType.Contains,true,DynamicGroupsLanguage.srDoesntContain),
                new Operation(OperationType.EndsWith,false,DynamicGroupsLanguage.srEndsWith),
                new Operation(OperationType.EndsWith,true,DynamicGroupsLanguage.srDoesntEndWith),
				new Operation(OperationType.Equals,false,DynamicGroupsLanguage.srEquals),
                new Operation(OperationType.Equals,true,DynamicGroupsLanguage.srNotEquals),
                new Operation(OperationType.StartsWith,false,DynamicGroupsLanguage.srStartsWith),
                new Operation(OperationType.StartsWith,true,DynamicGroupsLanguage.srDoesntStartWith)
			};
        }

        /// <summary>
        /// Gets an operation from those available with the associated operation type and
        /// inverse operation status
        /// </summary>
        /// <param name="operationtype">operation type to get</param>
        /// <param name="Inverse">True to get the inverse operation</param>
        /// <returns>The requested operation or null if it doesn't exist</returns>
        public static Operation GetOperation(OperationType operationtype, bool Inverse)
        {
            return Operation.GetOperations().Find(op => { return op.OperationType == operationtype && op.InverseOperation == Inverse; });
        }

        /// <summary>
        /// Parses an operation from its string format that has been persisted into the database
        /// </summary>
        /// <param name="strOperationEnum">Operation to parse</param>
        /// <param name="Inverse">True to get the inverse operation</param>
        /// <returns>Resulting operation or null if not found</returns>
        public static Operation Parse(string strOperationEnum, bool Inverse)
        {
            return Operation.GetOperation((OperationType)Enum.Parse(typeof(OperationType), strOperationEnum, true), Inverse);
        }

        /// <summary>
        /// Determines if the two operations are equal types
        /// </summary>
        /// <param name="obj">Object to compare</param>
        /// <returns>True if the objects are equal operation types</returns>
        public override bool Equals(object obj)
        {
            if (obj is Operation)
            {
                return this.OperationType.Equals(((Operation)obj).OperationType) && ((Operation)obj).InverseOperation == this.InverseOperation;
            }
            return false;
        }

        /// <summary>
        /// Gets a representation of the operation and its inverse.
        /// </summary>
        /// <returns>Hash code</returns>
        public override int GetHashCode()
        {
            return (OperationType.ToString() + InverseOperation.ToString()).GetHashCode();
        }
    }
}
