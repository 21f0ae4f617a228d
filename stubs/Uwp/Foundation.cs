// Stand-in of the Windows platform (Windows.Foundation) for running on Linux.
using System.Collections.Generic;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Foundation.Metadata
{
    public static class ApiInformation
    {
        // No optional Windows API (such as HardwareIdentification) exists on this machine.
        public static bool IsTypePresent(string typeName) => false;
    }
}

namespace Windows.Foundation.Collections
{
    public interface IPropertySet : IDictionary<string, object>
    {
    }
}
