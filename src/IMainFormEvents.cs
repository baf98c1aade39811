/*
 * Declares the IDispatch event interface through which COM clients receive the two upload
 * notifications, bound by the fixed DispIds 1 and 2.
 */
using System;
using System.Runtime.InteropServices;

namespace CardReader
{
    [ComVisible(true), Guid("12731C2A-6E94-46D5-9564-7FF36DDA6470")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    interface IMainFormEvents
    {
        [DispId(1)]
        void FileUploadCompleted();

        [DispId(2)]
        void FileUploadFailed();
    }
}
