/*
 * Holds one shared serializer setup that matches JSON property names regardless of case and
 * handles BigInteger values through LocusRpc's converter.
 */
namespace GalnoZo
{
    internal class AppJson
    {
        // PropertyNameCaseInsensitively
        public static readonly System.Text.Json.JsonSerializerOptions Options = new System.Text.Json.JsonSerializerOptions() {
            PropertyNameCaseInsensitive = true,
            Converters = {  
                new LocusRpc.BigIntegerConverter()
            }
        };
        public AppJson()
        {
        }
    }
}
