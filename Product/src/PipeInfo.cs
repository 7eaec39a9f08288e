/*
 * Fixes the service pipe name as a compile-time constant for shared use.
 */
namespace Product
{
    public static class PipeInfo
    {
        public const string ServicePipeName = "uidService";
    }
}
