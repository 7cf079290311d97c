/*
 * Answers a device-info request with a response whose devices array is filled from
 * AppUtils.GetHardDiskDrives; Task.Yield makes the method complete asynchronously.
 */
using System.Threading.Tasks;

namespace Star.LauncherCore.API.Ack.App
{
    //ack
    internal class GetDeviceInfoReq : BaseReq<GetDeviceInfoResp>
    {
        protected override async Task<GetDeviceInfoResp> ExecInner()
        {
            await Task.Yield();
            return new GetDeviceInfoResp { devices = AppUtils.GetHardDiskDrives() };
        }
    }

    //resp
    internal class GetDeviceInfoResp : BaseResp
    {
        public string[] devices;
    }
}
