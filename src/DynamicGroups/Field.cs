/*
 * Describes the site fields that a dynamic group can test, each one a FieldType paired with its
 * localized display name. GetFields builds the fixed set of five, GetField picks one of them by
 * type, and Parse turns enum text back into a Field.
 */
using System;
using System.Collections.Generic;

namespace DalleRex.DataBaseLibrary.DynamicGroups
{
    /// <summary>
    /// Represents a field of a site.
    /// </summary>
    public class Field
    {
        /// <summary>
        /// The type of the field.
        /// </summary>
        public FieldType FieldType { get; private set; }
        
        /// <summary>
        /// The translated name of the field.
        /// </summary>
        public string TranslatedName { get; private set; }

        /// <summary>
        /// Creates a new instance of a field.
        /// </summary>
        /// <param name="type">The type of the field.</param>
        /// <param name="translatedName">The translated name of the field (what you see in the UI).</param>
        public Field(FieldType type, string translatedName)
        {
            this.FieldType = type;
            this.TranslatedName = translatedName;
        }

        public override bool Equals(object obj)
        {
            if (obj is Field)
            {
                // Equality uses FieldType only and ignores the translated name, so fields built
                // under different cultures still match.
                return this.FieldType.Equals(((Field)obj).FieldType);
            }

            return false;
        }

        public override int GetHashCode()
        {
            return this.FieldType.ToString().GetHashCode();
        }

        /// <summary>
        /// Returns all the fields.
        /// </summary>
        /// <returns>All the fields.</returns>
        public static List<Field> GetFields()
        {
            // A new list is built on each call, so the names come from the resource strings in
            // whatever culture is current at that moment.
            return new List<Field>()
            {
                new Field(FieldType.LoggerType, DynamicGroupsLanguage.srLoggerType),
                new Field(FieldType.PhoneNumber, DynamicGroupsLanguage.srPhoneNumber),
                new Field(FieldType.SerialNumber, DynamicGroupsLanguage.srSeriallNumber),
                new Field(FieldType.SiteID, DynamicGroupsLanguage.srSiteID),
                new Field(FieldType.SiteName, DynamicGroupsLanguage.srSiteName),
            };
        }

        public static Field GetField(FieldType fieldtype)
        {
            // Returns null for a type that is not among the five listed.
            return GetFields().Find((Field field) =>
            {
                return field.FieldType == fieldtype;
            });
        }

        public static Field Parse(string strFieldEnum)
        {
            // Parsing ignores case, so "siteid" gives the Site ID field; a name that matches no
            // member makes Enum.Parse throw an ArgumentException.
            return Field.GetField((FieldType)Enum.Parse(typeof(FieldType), strFieldEnum, true));
        }
    }
}
