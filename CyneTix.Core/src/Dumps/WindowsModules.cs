namespace CyneTix.Core.Dumps;

/// <summary>
/// Which drivers are Windows rather than something installed or
/// downloaded — everything that ships with the operating system.
///
/// A driver counts as Windows when its file name is one Windows itself
/// loads, or otherwise when the company name in its version information
/// is Microsoft's. Microsoft's own crash demo drivers, such as
/// <c>myfault.sys</c>, are never counted as Windows: they are what a
/// stop caused deliberately looks like.
/// </summary>
public static class WindowsModules
{
    /// <summary>How a driver that comes from Microsoft identifies itself.</summary>
    public const string MicrosoftCompanyName = "Microsoft Corporation";

    /// <summary>Whether a driver ships with Windows, by its name or else by the company that made it.</summary>
    public static bool IsWindowsOwned(string fileName, string companyName)
    {
        // A recognised file name wins even when the company name is empty or names someone else.
        if (IsWindowsOwned(fileName))
        {
            return true;
        }

        // No version information was available, so a name that isn't
        // recognised stays inconclusive.
        if (string.IsNullOrWhiteSpace(companyName))
        {
            return false;
        }

        // A deliberate crash demo — even one from Microsoft — is
        // blue-screen evidence, but it is not part of Windows.
        if (NotWindows.Contains(fileName))
        {
            return false;
        }

        // A substring match, so any company string that contains the name, in any case, counts as
        // Microsoft.
        return companyName.Contains(MicrosoftCompanyName, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsKnownNonWindowsMicrosoftDriver(string fileName) =>
        NotWindows.Contains(fileName);

    public static bool IsWindowsOwned(string fileName) =>
        KnownWindowsModules.Contains(fileName);

    /// <summary>Microsoft's crash and test drivers: real-looking names, not Windows.</summary>
    private static readonly HashSet<string> NotWindows = new(StringComparer.OrdinalIgnoreCase)
    {
        "myfault.sys", // SysInternals / Microsoft BSOD demo
        "myfaultx64.sys",
    };

    /// <summary>
    /// Matching ignores case, so the mixed-case spellings here are matched the same way the plain
    /// ones are, and an entry repeated in another case adds nothing.
    /// </summary>
    private static readonly HashSet<string> KnownWindowsModules = new(StringComparer.OrdinalIgnoreCase)
    {
        // the kernel, the hardware abstraction layer and code integrity
        "ntoskrnl.exe", "ntkrnlmp.exe", "hal.dll", "halmacpi.dll", "ci.dll",

        // the common log file system and the driver frameworks
        "clfs.sys", "Wdf01000.sys", "WDFLDR.SYS",

        // buses and the power subsystem
        "ACPI.sys", "pci.sys", "msisadrv.sys",

        // volumes and file systems
        "partmgr.sys", "volmgr.sys", "volmgrx.sys", "volsnap.sys", "fltmgr.sys", "FLTMGR.SYS",
        "Ntfs.sys",

        // networking
        "ndis.sys", "NETIO.SYS", "tcpip.sys", "afd.sys", "http.sys",

        // storage
        "storport.sys", "stornvme.sys", "storahci.sys", "disk.sys", "classpnp.sys",
        "EhStorClass.sys",

        // graphics
        "dxgkrnl.sys", "dxgmms1.sys", "dxgmms2.sys", "watchdog.sys", "monitor.sys",
        "win32k.sys", "win32kbase.sys", "win32kfull.sys",

        // kernel cryptography
        "cng.sys", "ksecdd.sys",

        // USB, input and audio
        "USBXHCI.SYS", "ucx01000.sys", "USBHUB3.SYS", "usbccgp.sys",
        "HIDCLASS.SYS", "portcls.sys", "ksthunk.sys", "mssmbios.sys",

        // processor
        "intelppm.sys", "amdppm.sys", "werkernel.sys",

        // boot, hardware error handling and the debugger
        "PSHED.dll", "BOOTVID.dll", "kd.dll", "mcupdate_GenuineIntel.dll",

        // Windows Defender
        "WdFilter.sys", "WdNisDrv.sys", "WdBoot.sys",

        "KslD.sys", "symcryptk.dll",

        // The rest of what Windows itself loads.
        "clipsp.sys", "cmimcext.sys", "ntosext.sys", "tm.sys", "msrpc.sys",
        "WppRecorder.sys", "spaceport.sys", "mountmgr.sys", "fileinfo.sys", "Wof.sys",
        "Fs_Rec.sys", "ksecpkg.sys", "fwpkclnt.sys", "wfplwfs.sys", "fvevol.sys",
        "volume.sys", "rdyboost.sys", "mup.sys", "iorate.sys", "crashdmp.sys",
        "filecrypt.sys", "Null.SYS", "Beep.SYS", "Npfs.SYS", "Msfs.SYS", "CimFS.SYS",
        "tdx.sys", "TDI.SYS", "netbt.sys", "afunix.sys", "pacer.sys", "ndiscap.sys",
        "netbios.sys", "rdbss.sys", "nsiproxy.sys", "npsvctrig.sys", "dfsc.sys",
        "bam.sys", "ahcache.sys", "condrv.sys", "luafv.sys", "wcifs.sys",
        "applockerfltr.sys", "cldflt.sys", "UnionFS.sys", "storqosflt.sys", "UCPD.sys",
        "bindflt.sys", "lltdio.sys", "mslldp.sys", "rspndr.sys", "wanarp.sys",
        "mmcss.sys", "mpsdrv.sys", "srvnet.sys", "srv2.sys", "Ndu.sys", "peauth.sys",
        "tcpipreg.sys", "wtd.sys", "appid.sys", "bowser.sys", "mrxsmb.sys",
        "mrxsmb20.sys", "bfs.sys", "cdrom.sys", "tbs.sys", "pdc.sys", "CEA.sys",
        "pcw.sys", "vdrvroot.sys", "drmk.sys", "cdd.dll", "WSDPrint.sys",
        "WSDScan.sys", "umpass.sys",
    };

    /// <summary>
    /// Order matters: the first stem that starts the file name wins, and stems are matched ignoring
    /// case.
    /// </summary>
    private static readonly (string nameStem, string hint)[] Hints =
    [
        ("dxgkrnl", "graphics"),
        ("dxgmms", "graphics"),
        ("watchdog", "graphics"),
        ("monitor", "graphics"),
        ("storport", "storage"),
        ("stornvme", "storage"),
        ("storahci", "storage"),
        ("disk", "storage"),
        ("classpnp", "storage"),
        ("volmgr", "storage"),
        ("volsnap", "storage"),
        ("Ntfs", "storage"),
        ("ndis", "network"),
        ("tcpip", "network"),
        ("netio", "network"),
        ("afd", "network"),
        ("usbxhci", "usb"),
        ("usbhub", "usb"),
        ("ucx01000", "usb"),
        ("win32k", "graphics"),
        ("Wdf01000", "driver"),
        ("fltmgr", "driver"),
    ];

    /// <summary>
    /// Which *kind* of Windows component a driver is, judged by the start of
    /// its file name, for describing it in user-facing language. Null when the
    /// name isn't one of the known kinds.
    /// </summary>
    public static string? CategoryHint(string fileName)
    {
        foreach (var (nameStem, hint) in Hints)
        {
            // Only the start of the name is compared, so "tcpipreg.sys" is given the network hint
            // through "tcpip".
            if (fileName.StartsWith(nameStem, StringComparison.OrdinalIgnoreCase))
            {
                return hint;
            }
        }

        return null;
    }
}
