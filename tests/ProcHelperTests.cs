/*
 * Runs a shell child that writes one million zero bytes to standard error and expects
 * RunProcessHidden to return true within thirty seconds.
 */
using System;
using System.Threading.Tasks;

namespace Ixdalin.Vms.Installer.Utility.Tests;

public sealed class ProcHelperTests
{
    [Fact]
    public void RunProcessHiddenFinishesWhenTheChildWritesMuchToStandardError()
    {
        var run = Task.Run(() => ProcHelper.RunProcessHidden("sh", "-c \"head -c 1000000 /dev/zero >&2\""));

        Assert.True(run.Wait(TimeSpan.FromSeconds(30)), "the process did not finish");
        Assert.True(run.Result);
    }
}
