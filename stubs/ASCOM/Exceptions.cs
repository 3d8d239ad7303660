// Stand-in for the ASCOM Platform (a host, not rebuilt): the exceptions a driver throws.
using System;

namespace ASCOM
{
    /// <summary>
    /// Here each exception derives straight from Exception, unlike the ASCOM Platform, where they
    /// derive from DriverException and carry an error number.
    /// </summary>
    public class ActionNotImplementedException : Exception
    {
        public ActionNotImplementedException(string message) : base(message) { }
    }

    public class MethodNotImplementedException : Exception
    {
        public MethodNotImplementedException(string method) : base(method + " is not implemented") { }
    }

    public class PropertyNotImplementedException : Exception
    {
        public PropertyNotImplementedException(string property, bool accessorSet)
            : base(property + (accessorSet ? " set" : " get") + " is not implemented") { }
    }

    public class InvalidValueException : Exception
    {
        public InvalidValueException(string message) : base(message) { }

        public InvalidValueException(string propertyOrMethod, string value, string range)
            : base(string.Format("{0} : {1} is not in {2}", propertyOrMethod, value, range)) { }
    }

    public class NotConnectedException : Exception
    {
        public NotConnectedException(string message) : base(message + " : not connected") { }
    }
}

namespace ASCOM.Utilities.Exceptions
{
    public class HelperException : Exception
    {
        public HelperException(string message) : base(message) { }
    }
}
