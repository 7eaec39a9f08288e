/*
 * Holds a writable static default schema version that any code can change at runtime.
 */
namespace Product
{
    public static class FeatureControl
    {
        public static string DefaultSchemaVersion = "2.1";
    }
}
