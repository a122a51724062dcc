/*
 * A queued delete: the target table and a where template whose {n} placeholders are filled by the
 * matching entries of Values, converted to SQL text.
 */
using System;
using System.Collections.Generic;

namespace SmartContainer.Commands
{
    public class Delete : ICommand
    {
        private Enum _TableName;
        public Enum TableName
        {
            get { return _TableName; }
            set { _TableName = value; }
        }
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
    }
}
