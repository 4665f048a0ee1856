/*
 * Exception type that adds no data of its own beyond ApplicationException.
 */
using System;

namespace TORLANOR.ThermaDataLogger.Support
{
    public class NACKException : ApplicationException
    {
    }
}
