/*
 * Checks how dynamic group statements evaluate against one site's field values: And and Or joins,
 * inverse operations, nested child statements, deep copies and fields the site has no value for.
 * Each statement is built from a field, an operation and a criteria string. Run evaluates it
 * against the fixed site and fails the test if evaluation itself reports failure.
 */
using System.Collections.Generic;
using DalleRex.DataBaseLibrary.DynamicGroups;
using Xunit;

namespace DalleRex.Tests
{
    public class DynamicGroupStatementTests
    {
        /// <summary>
        /// Only the name and the ID are set, so any other field, such as the phone number, has no
        /// value.
        /// </summary>
        private static readonly List<FieldValue> m_objSite = new List<FieldValue>
        {
            new FieldValue(Field.GetField(FieldType.SiteName), "North pump"),
            new FieldValue(Field.GetField(FieldType.SiteID), "A12"),
        };

        private static Statement Make(FieldType a_enuField, OperationType a_enuOp, bool a_blnInverse, string a_strCriteria)
        {
            return new Statement(Field.GetField(a_enuField), Operation.GetOperation(a_enuOp, a_blnInverse), a_strCriteria);
        }

        private static bool Run(Statement a_objStatement)
        {
            bool blnResult;
            // The return value says that evaluation ran; the match itself comes back through
            // blnResult.
            Assert.True(a_objStatement.ExecuteStatement(m_objSite, out blnResult));
            return blnResult;
        }

        [Fact]
        public void AndOrChildAndInverseStatementsFollowTheirRules()
        {
            // And: both sides must hold
            Statement objAnd = Make(FieldType.SiteName, OperationType.StartsWith, false, "North");
            objAnd.AndAlso(Make(FieldType.SiteID, OperationType.Equals, false, "B1"));
            // North pump starts with North, but A12 is not B1, so true AND false gives false.
            Assert.False(Run(objAnd));

            // Or: a false left side is rescued by a true right side
            Statement objOr = Make(FieldType.SiteName, OperationType.EndsWith, false, "tank");
            objOr.OrElse(Make(FieldType.SiteID, OperationType.Contains, false, "12"));
            // North pump doesn't end with tank, but A12 contains 12, so false OR true gives true.
            Assert.True(Run(objOr));

            // Inverse operation: "doesn't start with"
            Assert.True(Run(Make(FieldType.SiteID, OperationType.StartsWith, true, "B")));
            // A12 starts with A, so the inverted test fails.
            Assert.False(Run(Make(FieldType.SiteID, OperationType.StartsWith, true, "A")));

            // Child statements are joined before the right-hand ones: (false AND child) OR true
            Statement objNested = Make(FieldType.SiteName, OperationType.Contains, false, "south");
            // The true argument makes this a child of the first statement; south is not in North
            // pump, so false AND true stays false.
            objNested.AndAlso(Make(FieldType.SiteID, OperationType.Equals, false, "A12"), true);
            Assert.False(Run(objNested));
            objNested.OrElse(Make(FieldType.SiteName, OperationType.Equals, false, "North pump"));
            // The right-hand Or on the full name holds, so (false AND true) OR true gives true.
            Assert.True(Run(objNested));
            // The copy keeps the nesting and the joins, so it gives the same result.
            Assert.True(Run(objNested.DeepCopy()));

            // A field the site has no value for never matches
            Assert.False(Run(Make(FieldType.PhoneNumber, OperationType.Contains, true, "0")));
        }
    }
}
