namespace SelmeNia
{
    // Once-a-frame work, run from the GameDirector.Update hook.
    internal static class SimDriver
    {
        internal static void FrameUpdate()
        {
            HostAssist.FrameUpdate();
        }
    }
}
