/*
 * Makes the button list build an interlocked list, then reaches that list's current entry and mode
 * by casting _list, tracing calls to the console.
 */
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock:CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice device, string item,  int number=10):base(owner, device, item, number)
        {
        }

        /// <summary>
        /// Overrides the base factory so the list it creates is interlocked.
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"{this.GetType()} {getDevice().Name} {item} {number}");
            return new CPLLCSDKExtensionUIListInterlock(getPanel(), getConfig().coverType, 100, item, number);
        }

        public string Current
        {
            // Returns an empty string, never null, when _list is not interlocked or has no current
            // entry.
            get { return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty; }
        }

        /// <summary>
        /// If _list is not interlocked, the mode is ignored after tracing.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke($"{GetType ()} {getDevice().Name} setMode called with {mode}");
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
