/*
 * Plays short notification sounds from a voice folder beside the application. A request whose file
 * is missing is skipped. Otherwise the file is decoded and played on a thread-pool thread that
 * polls every 50 ms until playback stops, so sounds can overlap and callers never block.
 */
using NAudio.Wave;

namespace GaldaRen.WPF.Services;

public sealed class AudioNotificationService
{
    public static readonly AudioNotificationService Instance = new();

    private AudioNotificationService() { }

    private static string VoiceDir => Path.Combine(AppContext.BaseDirectory, "voice");

    public void PlayConnected() => Play("connectedtotheserver.mp3");
    public void PlayUserLeft()  => Play("haslefttheserver.mp3");
    public void PlayChannelSwitch() => Play("switchtochannel.mp3");
    public void PlayChatMessage()   => Play("chatmessage.mp3");
    public void PlayUserKicked()    => Play("userkickedfromserver.mp3");

    private static void Play(string fileName)
    {
        string path = Path.Combine(VoiceDir, fileName);
        if (!File.Exists(path)) return;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                // Reader and output are disposed when playback finishes or any error occurs, and
                // errors are not reported.
                using var reader = new MediaFoundationReader(path);
                using var output = new WaveOutEvent();
                output.Init(reader);
                output.Play();
                while (output.PlaybackState == PlaybackState.Playing)
                    Thread.Sleep(50);
            }
            catch { }
        });
    }
}
