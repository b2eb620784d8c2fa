using System.Threading.Tasks;

namespace Donustur.UI.Services;

/// <summary>
/// Handles subtle audio feedback for the radial wheel tool selection.
/// </summary>
public static class SoundFeedback
{
    /// <summary>
    /// Short cue for wheel ticks. It plays on a thread-pool thread so the UI thread never waits on
    /// the audio call, and any failure is swallowed.
    /// </summary>
    public static void PlayTick()
    {
        // Fire and forget on a background thread
        _ = Task.Run(() =>
        {
            try
            {
                System.Media.SystemSounds.Beep.Play();
            }
            catch { /* ignore */ }
        });
    }

    /// <summary>
    /// Same fire-and-forget pattern as PlayTick, using the Asterisk system sound.
    /// </summary>
    public static void PlaySuccess()
    {
        _ = Task.Run(() =>
        {
            try
            {
                System.Media.SystemSounds.Asterisk.Play();
            }
            catch { /* ignore */ }
        });
    }
}
