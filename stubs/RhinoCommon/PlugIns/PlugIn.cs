// Stand-in for RhinoCommon's Rhino.PlugIns.PlugIn / LoadReturnCode: only what PrisaRio and the host use.
namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public abstract class PlugIn
    {
        /// <summary>The plug-in's name: its assembly name.</summary>
        public string Name => GetType().Assembly.GetName().Name;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        /// <summary>Host side: what Rhino does after constructing a plug-in.</summary>
        public static LoadReturnCode CallOnLoad(PlugIn plugIn, ref string errorMessage) => plugIn.OnLoad(ref errorMessage);
    }
}
