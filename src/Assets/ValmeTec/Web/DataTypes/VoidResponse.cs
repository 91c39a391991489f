/*
 * Reply with only an error field, for calls whose success carries no data.
 */
namespace Assets.ValmeTec.Web.DataTypes
{
    public class VoidResponse
    {
        public string error;
    }
}
