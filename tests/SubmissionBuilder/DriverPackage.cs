namespace Microsoft.UniversalStore.HardwareWorkflow.Tests.SubmissionBuilder
{
    using System;
    using System.IO;

    /// <summary>
    /// A driver package folder written by a test: an INF with one device, its driver file, and
    /// whatever else the test adds.
    /// </summary>
    public sealed class DriverPackage : IDisposable
    {
        internal const string WidgetInf = @"[Version]
Signature=""$WINDOWS NT$""
Class=Sample
ClassGuid={78A1C341-4539-11d3-B88D-00C04FAD5171}
Provider=%Contoso%
DriverVer=06/21/2018,10.0.17134.1
CatalogFile=widget.cat

[DestinationDirs]
DefaultDestDir=13

[SourceDisksNames]
1=%Disk%,,,""""

[SourceDisksFiles]
widget.sys=1

[Manufacturer]
%Contoso%=Contoso,NTamd64

[Contoso.NTamd64]
%Desc%=Widget_Install,PCI\VEN_1234&DEV_5678

[Widget_Install.NTamd64]
CopyFiles=Widget_Files

[Widget_Files]
widget.sys

[Widget_Install.NTamd64.Services]
AddService=widget,0x00000002,Widget_Service

[Widget_Service]
ServiceType=1
StartType=3
ErrorControl=1
ServiceBinary=%13%\widget.sys

[Strings]
Contoso=""Contoso""
Desc=""Widget""
Disk=""Widget Disk""
";

        private readonly TempFolder _folder = new TempFolder();

        public DriverPackage() : this(WidgetInf)
        {
        }

        public DriverPackage(string inf)
        {
            Path = System.IO.Path.Combine(_folder.Path, "widget");
            Write("widget.inf", inf);
            Write("widget.sys", "MZ driver code");
        }

        /// <summary>
        /// The package folder, all lowercase.
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// A folder beside the package for the test's other files.
        /// </summary>
        public string Outside
        {
            get { return _folder.Path; }
        }

        public string Write(string relativePath, string text)
        {
            return _folder.Write(System.IO.Path.Combine("widget", relativePath), text);
        }

        public void Dispose()
        {
            _folder.Dispose();
        }
    }
}
