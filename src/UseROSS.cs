namespace UseROSS
{
    /// <summary>
    /// UseROSS download: the same OTA exchange as ResOnline.
    /// </summary>
    public class UseROSS : ResOnLine.ResOnline
    {
    }
}
