/*
 * Lists two protocol choices; Icecast is value zero, so default(IcyProtocol) yields Icecast.
 */
namespace SysaTix.Delivery.Upload
{
    public enum IcyProtocol
    {
        Icecast,
        SHOUTcast
    }
}
