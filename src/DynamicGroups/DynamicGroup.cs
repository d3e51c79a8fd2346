/*
 * Models a dynamic group: a named container for an optional Statement and for the list of sites it
 * currently matches. Identity rests only on the Guid ID, so Equals and GetHashCode treat copies
 * and renamed groups as the same group. Changes to Name are announced through PropertyChanged for
 * bound views.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using DalleRex.CommonData;

namespace DalleRex.DataBaseLibrary.DynamicGroups
{
    /// <summary>
    /// Represents a group in the dynamic group dialog.
    /// </summary>
    public class DynamicGroup : INotifyPropertyChanged
    {
        private string name = "";
        /// <summary>
        /// The name of the group.
        /// </summary>
        public string Name
        {
            get { return name; }
            // Raises PropertyChanged on every set, even when the value is unchanged.
            set { name = value; OnPropertyChanged("Name"); }
        }

        /// <summary>
        /// The logger sites that match the group selection criteria.
        /// </summary>
        public List<PWObject> MatchingSites { get; private set; }

        /// <summary>
        /// Whether this group has a statement associated with it.
        /// </summary>
        public bool HasStatement { get { return Statement != null; } }

        /// <summary>
        /// Whether this group is shown expanded.
        /// </summary>
        public bool IsExpanded { get; set; }

        /// <summary>
        /// The ID of this group. This is used to identify this group.
        /// </summary>
        public Guid ID { get; set; }
        
        /// <summary>
        /// Creates a new instance of a group.
        /// </summary>
        /// <param name="name">The name of the group.</param>
        public DynamicGroup(string name) : this(Guid.NewGuid(), name)
        {
        }

        /// <summary>
        /// Lets library code build a group with a known ID instead of a fresh one.
        /// </summary>
        internal DynamicGroup(Guid id, string name)
        {
            this.ID = id;
            this.MatchingSites = new List<PWObject>();
            this.Name = name;
            this.IsExpanded = false;
        }

        public override bool Equals(object obj)
        {
            return obj is DynamicGroup && this.ID == ((DynamicGroup)obj).ID;
        }

        public override int GetHashCode()
        {
            // Hashes the text of the ID, which stays consistent with Equals because equal Guids
            // give equal strings.
            return this.ID.ToString().GetHashCode();
        }

        /// <summary>
        /// Creates a copy of this group. Note that the matching sites are not copied from the original group to the copy.
        /// </summary>
        /// <returns>A copy of this group.</returns>
        public DynamicGroup ShallowCopy()
        {
            // MemberwiseClone shares the Statement object with the original; the copy gets its own
            // empty MatchingSites list and none of the original's PropertyChanged subscribers.
            DynamicGroup other = (DynamicGroup)this.MemberwiseClone();
            other.MatchingSites = new List<PWObject>();
            other.PropertyChanged = null;
            return other;
        }

        public DynamicGroup DeepCopy()
        {
            DynamicGroup other = (DynamicGroup)this.MemberwiseClone();
            // Only the Statement is duplicated, through its own DeepCopy; MatchingSites is still
            // the same list and the ID is kept, so the copy equals the original.
            other.Statement = this.Statement == null ? null : this.Statement.DeepCopy();
            return other;
        }

        public Statement Statement { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
