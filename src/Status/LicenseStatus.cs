namespace Status
{
    /// <summary>
    /// Valid is 0, so it is the value of any unset LicenseStatus.
    /// </summary>
    internal enum LicenseStatus
    {
        Valid,
        AccessDenied,
        ServerError,
        melreRiaClientCheck,
        melreRiaMachCheck,
        melreRiaFileCheck
    }
}
