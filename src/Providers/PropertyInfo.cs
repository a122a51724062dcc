/*
 * One SET or INSERT column: its name and its value already written as SQL text.
 */
using System;

namespace SmartContainer.Providers
{
    public class PropertyInfo
    {
        private String _Name;
        public String Name
        {
            get { return _Name; }
            set { _Name = value; }
        }
        private String _Value;
        public String Value
        {
            get { return _Value; }
            set { _Value = value; }
        }
    }
}
