/*
 * Stand-in for Windows' mpr.dll, for running VpnClient2 under Mono on Linux. It is not the
 * real network provider: connecting or disconnecting a share does nothing and always answers
 * success (NO_ERROR), so that a NAS source's files are read through MONO_IOMAP=all, where
 * \\host\share\dir is /host/share/dir. The build makes it into libmpr.so beside VpnClient2.exe.
 */

int WNetAddConnection2W(void *netResource, const void *password, const void *userName, int flags)
{
    return 0;
}

int WNetCancelConnection2W(const void *name, int flags, int force)
{
    return 0;
}
