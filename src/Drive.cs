/*
 * Lists the machine's drives as a table and a size chart. Unready or sizeless entries are filtered
 * out first, and each remaining drive gets one color that both outputs share.
 */
using Spectre.Console;

namespace show;

public class Drive
{
    public DriveInfo[] GetDrives()
    {
        return DriveInfo.GetDrives();
    }

    public void DisplayDrives()
    {
        var drives = new List<DriveInfo>();

        foreach (var drive in GetDrives())
        {
            // outside windows, ram drives, drives of unknown type and virtual filesystems
            // that report no size are skipped
            if (!OperatingSystem.IsWindows() && (drive.DriveType == DriveType.Ram || drive.DriveType == DriveType.Unknown || (drive.IsReady && drive.TotalSize == 0))) continue;

            if (drive.IsReady)
            {
                drives.Add(drive);
            }
            else if (OperatingSystem.IsWindows())
            {
                // on windows an unready drive is worth calling out (empty card reader, etc.)
                // elsewhere it's just a mount that isn't there, drop it quietly
                Console.WriteLine("Drive " + drive.Name + " is not ready.");
            }
        }

        // a few distinct hues, one per drive
        var colors = ColorPalette.Pick(drives.Count);
        // Both outputs use the same color list, so each drive keeps the same color in the table
        // and the chart.
        AnsiConsole.Write(Formatter.FormatDriveInfo(drives.ToArray(), colors));
        AnsiConsole.Write(Formatter.VisualizeDriveSize(drives.ToArray(), colors));
    }
}
