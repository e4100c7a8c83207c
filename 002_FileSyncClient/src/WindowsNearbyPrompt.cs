/*
 * Answers INearbyPrompt by building a NearbyPromptWindow on the UI dispatcher and awaiting its
 * Answer. The one-slot semaphore makes concurrent requests wait, so at most one prompt is open at
 * a time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FileSyncClient.Services.Nearby;
using Microsoft.UI.Dispatching;

namespace FileSyncClient;

/// <summary>Shows one nearby-transfer prompt at a time on the UI thread and waits for its answer.</summary>
public sealed class WindowsNearbyPrompt : INearbyPrompt
{
    private readonly DispatcherQueue _ui;
    private readonly SemaphoreSlim _one = new(1, 1);

    public WindowsNearbyPrompt(DispatcherQueue ui)
    {
        _ui = ui;
    }

    public async Task<NearbyDecision> AskAsync(NearbyRequest request, CancellationToken ct)
    {
        await _one.WaitAsync(ct);
        try
        {
            var shown = new TaskCompletionSource<NearbyPromptWindow>();
            // If the dispatcher will not take the work item, no window exists, so the request is
            // declined.
            if (!_ui.TryEnqueue(() =>
                {
                    try
                    {
                        shown.SetResult(new NearbyPromptWindow(request));
                    }
                    catch (Exception ex)
                    {
                        shown.SetException(ex);
                    }
                }))
            {
                return NearbyDecision.Decline;
            }

            var window = await shown.Task;
            // Cancellation closes the window on the UI thread, and its Closed handler then answers
            // Decline unless an answer is already set.
            using (ct.Register(() => _ui.TryEnqueue(window.Cancel)))
            {
                return await window.Answer;
            }
        }
        finally
        {
            // Released in finally so that a failed window build or a cancellation still frees the
            // slot for the next prompt.
            _one.Release();
        }
    }
}
