/*
 * A where-clause value already turned into SQL text, filling one {n} placeholder.
 */
using System;

namespace SmartContainer.Providers
{
    public class ValueInfo
    {
        private String _Value;
        public String Value
        {
            get { return _Value; }
            set { _Value = value; }
        }
    }
}
