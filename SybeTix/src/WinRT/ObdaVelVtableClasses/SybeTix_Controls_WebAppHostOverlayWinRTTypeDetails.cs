/*
 * Tells the WinRT interop layer which COM interfaces to expose for the overlay type. It exposes
 * only INotifyPropertyChanged, pairing that interface's IID with its ABI vtable pointer.
 */
using System.Runtime.InteropServices;
using WinRT;

namespace WinRT.ObdaVelVtableClasses
{
    internal sealed class SybeTix_Controls_WebAppHostOverlayWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new ComWrappers.ComInterfaceEntry[]
            {
                new ComWrappers.ComInterfaceEntry
                {
                    IID = ABI.System.ComponentModel.INotifyPropertyChangedMethods.IID,
                    Vtable = ABI.System.ComponentModel.INotifyPropertyChangedMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }
}
