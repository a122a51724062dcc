/*
 * A queued insert for one entity. KeyProperty is left out of the inserted columns only when
 * ReturnKeyProperty is set. SetProperties pairs a column with raw SQL text that replaces or adds
 * that column's value, and a non-empty DetermineProperties limits the entity's columns to the
 * names it lists.
 */
using System;
using System.Collections.Generic;

namespace SmartContainer.Commands
{
    public class Insert : ICommand
    {
        private Enum _TableName;
        public Enum TableName
        {
            get { return _TableName; }
            set { _TableName = value; }
        }
        private object _Entity;
        public object Entity
        {
            get { return _Entity; }
            set { _Entity = value; }
        }
        private String _KeyProperty;
        public String KeyProperty
        {
            get { return _KeyProperty; }
            set { _KeyProperty = value; }
        }
        private bool _ReturnKeyProperty;
        public bool ReturnKeyProperty
        {
            get { return _ReturnKeyProperty; }
            set { _ReturnKeyProperty = value; }
        }
        /// <summary>
        /// Values here go into the statement as written, e.g. "Stock - 1", not through value
        /// conversion.
        /// </summary>
        private Dictionary<String, String> _SetProperties;
        public Dictionary<String, String> SetProperties
        {
            get { return _SetProperties; }
            set { _SetProperties = value; }
        }
        private List<String> _DetermineProperties;
        public List<String> DetermineProperties
        {
            get { return _DetermineProperties; }
            set { _DetermineProperties = value; }
        }
    }
}
