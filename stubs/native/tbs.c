/* Stand-in for tbs.dll (TPM Base Services, a device): answers that a TPM 2.0 is present. */
typedef struct { unsigned StructVersion, TpmVersion, InterfaceType, ImplementationRevision; } TpmDeviceInfo;

unsigned Tbsi_GetDeviceInfo(unsigned size, TpmDeviceInfo *info)
{
    info->StructVersion = 1;
    info->TpmVersion = 2;
    info->InterfaceType = 1;
    info->ImplementationRevision = 0;
    return 0;
}
