/*
 * Enumerates three add-in failure categories with explicit integer values 0 through 2.
 */
namespace FabricationAddin.Exceptions
{
    public enum FabricationAddinExceptionType
    {
        Loading = 0,
        Execute = 1,
        Unknown = 2,
    }
}
