/*
 * Declares an asynchronous getter for a VxSdkNet VXSystem object.
 */
using System.Threading.Tasks;
using VxSdkNet;

namespace AudioOutputPlugin.Services.VxSystemProvider
{
    internal interface IVxSystemProvider
    {
        Task<VXSystem> GetSystem();
    }
}
