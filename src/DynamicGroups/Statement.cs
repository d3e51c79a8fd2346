namespace DalleRex.DataBaseLibrary.DynamicGroups
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// Defines a statement in dynamic groups
    /// e.g. if the statement was Field=x AND Field=y
    /// the first statement would be Field=x, which is the current statement, and 
    /// the second statement would be Field=y and would be an And Statement child
    /// </summary>
    public class Statement
    {
        public Field SelectedField { get; set; }

        public Operation SelectedOperation { get; set; }

        public string Criteria { get; set; }
        public bool HasChildren { get { return m_childstatements.Count > 0; } }

        public IList<StatementOperation> RightHandStatements
        {
            get { return this.m_righthandstatements.AsReadOnly(); }
        }
        private List<StatementOperation> m_righthandstatements = new List<StatementOperation>();

        public IList<StatementOperation> ChildStatements
        {
            get { return this.m_childstatements.AsReadOnly(); }
        }
        private List<StatementOperation> m_childstatements = new List<StatementOperation>();

        /// <summary>
        /// Initializes a statement without any statement children
        /// </summary>
        /// <param name="field">Selected field</param>
        /// <param name="op">Selected operation</param>
        /// <param name="criteria">Selected criteria</param>
        public Statement(Field field, Operation op, String criteria)
            : this(field, op, criteria, null, BasicOperationType.None)
        {
        }

        /// <summary>
        /// Initializes a statement with a parent in stead of as a single statement
        /// </summary>
        /// <param name="field">Selected field</param>
        /// <param name="op">Selected operation</param>
        /// <param name="criteria">Selected criteria</param>
        /// <param name="parent">The parent statement for this statement</param>
        /// <param name="basicOp">how the parent has been joined with this statement</param>
        internal Statement(Field field, Operation op, string criteria, Statement parent, BasicOperationType basicOp)
        {
            this.SelectedField = field;
            this.SelectedOperation = op;
            this.Criteria = criteria;
        }

        /// <summary>
        /// Defines a human readable string of the whole statement (including child statements)
        /// </summary>
        /// <returns>Human readable string of the whole statement</returns>
        public override string ToString()
        {
            string expression = "";
            if (m_childstatements.Count > 0)
            {
                expression += "(";
            }
            expression += this.SelectedField.FieldType.ToString();
            expression += "." + this.SelectedOperation.OperationType.ToString();
            expression += "(" + this.Criteria + ")";
            m_childstatements.ForEach(statementOp =>
            {
                expression += " " + statementOp.BasicOperation.ToString().ToUpper() + " ";
                if (m_childstatements.IndexOf(statementOp) == 0)
                {
                    expression += "(* ";
                }
                expression += statementOp.Statement.ToString();

            });
            if (m_childstatements.Count > 0)
            {
                expression += " *))";
            }

            m_righthandstatements.ForEach(statementOp =>
            {
                expression += " " + statementOp.BasicOperation.ToString().ToUpper() + " " + statementOp.Statement.ToString();
            });

            return expression;
        }

        /// <summary>
        /// Make a clone of the statement including its children
        /// </summary>
        /// <returns>The cloned statement</returns>
        public Statement DeepCopy()
        {
            Statement result = new Statement(this.SelectedField, this.SelectedOperation, this.Criteria);
            foreach (var item in m_childstatements)
            {
                if (item.BasicOperation == BasicOperationType.And)
                    result.AndAlso(item.Statement.DeepCopy(), true);
                else if (item.BasicOperation == BasicOperationType.Or)
                    result.OrElse(item.Statement.DeepCopy(), true);
            }

            foreach (var item in m_righthandstatements)
            {
                if (item.BasicOperation == BasicOperationType.And)
                    result.AndAlso(item.Statement.DeepCopy());
                else if (item.BasicOperation == BasicOperationType.Or)
                    result.OrElse(item.Statement.DeepCopy());
            }
            return result;
        }

        /// <summary>
        /// Joins a right-hand statement with an And operation
        /// </summary>
        /// <param name="righthand">Statement to join</param>
        public void AndAlso(Statement righthand)
        {
            this.AndAlso(righthand, false);
        }

        /// <summary>
        /// Joins a statement with an And operation, either as a child or as a right-hand statement
        /// </summary>
        /// <param name="righthand">Statement to join</param>
        /// <param name="isChild">True to add the statement as a child</param>
        public void AndAlso(Statement righthand, bool isChild)
        {
            if (isChild)
                m_childstatements.Add(new StatementOperation(BasicOperationType.And, righthand));
            else
                m_righthandstatements.Add(new StatementOperation(BasicOperationType.And, righthand));
        }

        /// <summary>
        /// Joins a right-hand statement with an Or operation
        /// </summary>
        /// <param name="righthand">Statement to join</param>
        public void OrElse(Statement righthand)
        {
            this.OrElse(righthand, false);
        }

        /// <summary>
        /// Joins a statement with an Or operation, either as a child or as a right-hand statement
        /// </summary>
        /// <param name="righthand">Statement to join</param>
        /// <param name="isChild">True to add the statement as a child</param>
        public void OrElse(Statement righthand, bool isChild)
        {
            if (isChild)
                m_childstatements.Add(new StatementOperation(BasicOperationType.Or, righthand));
            else
                m_righthandstatements.Add(new StatementOperation(BasicOperationType.Or, righthand));
        }

        /// <summary>
        /// Removes a statement from the specified parent (the current statement)
        /// </summary>
        /// <param name="statement">Statement to remove</param>
        /// <returns>True is the statement was found and removed</returns>
        public bool RemoveStatement(Statement statement)
        {
            //need to walk through all statements and child statements
            //to find the statement if it exists
            bool found = false;
            //check child statement
            StatementOperation statementOp = m_childstatements.Find(stateOp => { return stateOp.Statement == statement; });
            if (statementOp != null)
                found = m_childstatements.Remove(statementOp);
            else
            {
                //check in right-hand statements
                statementOp = m_righthandstatements.Find(stateOp => { return stateOp.Statement == statement; });
                if (statementOp != null)
                    found = m_righthandstatements.Remove(statementOp);
            }
            return found;
        }

        /// <summary>
        /// Executes the statement to see if it is true after processing
        /// </summary>
        /// <param name="values">Field values to test the statement against</param>
        /// <param name="result">final result of the statement</param>
        /// <returns>True once the statement has been executed</returns>
        public bool ExecuteStatement(List<FieldValue> values, out bool result)
        {
            bool resultBool = RunThisStatement(values);
            resultBool = CheckStatements(values, resultBool, this.m_childstatements);
            resultBool = CheckStatements(values, resultBool, this.m_righthandstatements);
            result = resultBool;
            return true;
        }

        private bool CheckStatements(List<FieldValue> values, bool currentresult, List<StatementOperation> statements)
        {
            if (statements.Count > 0)
            {
                statements.ForEach(statementOp =>
                {
                    if (statementOp.BasicOperation == BasicOperationType.And)
                    {
                        //only need to run this if the last result is still true
                        if (!currentresult) return;
                        //only continue if the result is still positive
                        bool operationResult = false;
                        statementOp.Statement.ExecuteStatement(values, out operationResult);
                        if (!operationResult) currentresult = false;
                    }
                    else if (statementOp.BasicOperation == BasicOperationType.Or)
                    {
                        bool operationResult = false;
                        statementOp.Statement.ExecuteStatement(values, out operationResult);
                        if (!currentresult) currentresult = operationResult;
                    }
                });
            }
            return currentresult;
        }

        private bool RunThisStatement(List<FieldValue> values)
        {
            Boolean matchFound = false;
            FieldValue currentFieldValue = values.Find(fieldValue => { return this.SelectedField.Equals(fieldValue.Field); });
            if (currentFieldValue != null)
            {
                matchFound = RunOperation(currentFieldValue);
            }
            return matchFound;
        }

        private bool RunOperation(FieldValue value)
        {
            bool result = false;
            switch (SelectedOperation.OperationType)
            {
                case OperationType.Contains:
                    result = this.SelectedOperation.InverseOperation ? !value.Value.Contains(this.Criteria) : value.Value.Contains(this.Criteria);
                    break;
                case OperationType.EndsWith:
                    result = SelectedOperation.InverseOperation ? !value.Value.EndsWith(this.Criteria) : value.Value.EndsWith(this.Criteria);
                    break;
                case OperationType.Equals:
                    result = SelectedOperation.InverseOperation ? !value.Value.Equals(this.Criteria) : value.Value.Equals(this.Criteria);
                    break;
                case OperationType.IsEmpty:
                    result = SelectedOperation.InverseOperation ? value.Value != "" : value.Value == "";
                    break;
                case OperationType.StartsWith:
                    result = SelectedOperation.InverseOperation ? !value.Value.StartsWith(this.Criteria) : value.Value.StartsWith(this.Criteria);
                    break;
            }
            return result;
        }
    }
}
