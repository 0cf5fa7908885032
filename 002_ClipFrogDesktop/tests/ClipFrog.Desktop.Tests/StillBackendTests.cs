/*
 * Checks how LinuxScreenCapture.FirstWorkingAsync walks an ordered list of still-capture backends,
 * calling the given delegate for each in turn until one returns. A backend that throws at once or
 * returns a faulted task makes it try the next one. When every backend fails, it throws
 * InvalidOperationException carrying the caller's failure text. Cancellation of the token, or a
 * PortalException the code treats as a cancel, ends the walk at once as an
 * OperationCanceledException.
 */
using ClipFrog.Desktop.Services;
using ClippingTool.Services;

namespace ClipFrog.Desktop.Tests;

public sealed class StillBackendTests
{
    /// <summary>
    /// Shared order for the first two tests; the first test checks that every entry was tried in
    /// exactly this sequence.
    /// </summary>
    private static readonly LinuxStillBackend[] Order = [LinuxStillBackend.Grim, LinuxStillBackend.Portal, LinuxStillBackend.GnomeScreenshot];

    [Fact]
    public async Task AFailingBackendFallsThroughToTheNextAndNoneWorkingThrowsTheFailureText()
    {
        var tried = new List<LinuxStillBackend>();
        var still = await LinuxScreenCapture.FirstWorkingAsync(Order, backend =>
        {
            tried.Add(backend);
            // Grim fails synchronously and Portal through a faulted task, so both failure paths
            // must fall through before GnomeScreenshot answers.
            return backend switch
            {
                LinuxStillBackend.Grim => throw new InvalidOperationException("grim: not allowed"),
                LinuxStillBackend.Portal => Task.FromException<string>(new IOException("portal went away")),
                _ => Task.FromResult("still"),
            };
        }, "could not freeze", CancellationToken.None);
        Assert.Equal("still", still);
        Assert.Equal(Order, tried);

        var none = await Assert.ThrowsAsync<InvalidOperationException>(() => LinuxScreenCapture.FirstWorkingAsync<string>(
            Order, _ => throw new InvalidOperationException("no"), "could not freeze", CancellationToken.None));
        Assert.Equal("could not freeze", none.Message);
    }

    [Fact]
    public async Task CancellingStopsTheOrderInsteadOfFallingThrough()
    {
        using var cancel = new CancellationTokenSource();
        var tried = 0;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => LinuxScreenCapture.FirstWorkingAsync<string>(Order, _ =>
        {
            tried++;
            // The token is cancelled before throwing, so the walk must stop here; the count of 1
            // proves that no later backend ran.
            cancel.Cancel();
            throw new OperationCanceledException(cancel.Token);
        }, "could not freeze", cancel.Token));
        Assert.Equal(1, tried);
    }

    [Fact]
    public async Task CancelInThePortalDialogEndsTheCaptureWithoutTryingTheNextBackend()
    {
        var tried = new List<LinuxStillBackend>();
        var cancelled = await Assert.ThrowsAnyAsync<OperationCanceledException>(() => LinuxScreenCapture.FirstWorkingAsync<string>(
            [LinuxStillBackend.Portal, LinuxStillBackend.GnomeScreenshot], backend =>
            {
                tried.Add(backend);
                // Every call throws this portal exception, yet only Portal may be tried, because
                // the code ends the walk on it.
                throw new PortalException("The Screenshot request was cancelled.", 1);
            }, "could not freeze", CancellationToken.None));
        // The portal exception survives as the InnerException of the cancellation that is thrown.
        Assert.IsType<PortalException>(cancelled.InnerException);
        Assert.Equal([LinuxStillBackend.Portal], tried);
    }
}
