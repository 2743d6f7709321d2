namespace WinRT.PlaythruVtableClasses
{
    internal sealed class Playthru_Playthru_XamlTypeInfo_XamlUserTypeWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                            {
                                IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.IID,
                                Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.AbiToProjectionVftablePtr
                            }
            };
        }
    }
}
