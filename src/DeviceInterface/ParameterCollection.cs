using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace JalviRel.DeviceInterface
{
    /// <summary>
    /// The parameters of a device, as the host sees them: a list it can read but not change.
    /// </summary>
    public class ParameterCollection : ReadOnlyCollection<Parameter>
    {
        /// <summary>
        /// Constructor: a read-only view of the given list.
        /// </summary>
        private ParameterCollection(IList<Parameter> parameters)
            : base(parameters)
        {
        }

        /// <summary>
        /// The list that the device itself keeps and fills.
        /// </summary>
        public class EditableParameterCollection : Collection<Parameter>
        {
            /// <summary>
            /// A read-only view of this list, which follows its changes.
            /// </summary>
            public ParameterCollection ReadOnlyCollection
            {
                get { return new ParameterCollection(Items); }
            }
        }
    }
}
