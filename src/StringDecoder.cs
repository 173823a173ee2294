namespace MelveVo.Plugin.Payments.RedsysPayment;

/// <summary>
/// The code keeps some of its strings hidden. None is decoded here: each comes back as it was given.
/// </summary>
public static class StringDecoder
{
    public static string DecodeString(string value, int key) => value;
}
