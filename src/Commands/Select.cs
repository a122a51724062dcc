/*
 * A plain holder for one read request: the table, the result type, an optional where template with
 * its values, and the properties to restrict the columns to. DataContext.ExecuteSelect fills it
 * and passes it straight to the provider without queueing it.
 */
using System;
using System.Collections.Generic;

namespace SmartContainer.Commands
{
    public class Select : ICommand
    {
        private Enum _TableName;
        public Enum TableName
        {
            get { return _TableName; }
            set { _TableName = value; }
        }
        /// <summary>
        /// ExecuteSelect sets this to typeof(TResult), and the provider uses it to work out which
        /// columns to read.
        /// </summary>
        private Type _TypeResult;
        public Type TypeResult
        {
            get { return _TypeResult; }
            set { _TypeResult = value; }
        }
        /// <summary>
        /// Composite-format template whose {0}, {1} placeholders are filled from Values by the
        /// provider; a null or empty template means no WHERE clause.
        /// </summary>
        private String _Where;
        public String Where
        {
            get { return _Where; }
            set { _Where = value; }
        }
        private List<object> _Values;
        public List<object> Values
        {
            get { return _Values; }
            set { _Values = value; }
        }
        private List<String> _DetermineProperties;
        public List<String> DetermineProperties
        {
            get { return _DetermineProperties; }
            set { _DetermineProperties = value; }
        }
    }
}
