// Stand-in for Photon Voice's FrameOut<T>: one decoded frame of samples, or the end of the stream.
namespace Photon.Voice
{
    public partial class FrameOut<T>
    {
        // Host: a frame of (interleaved) samples; endOfStream marks the stream's last frame.
        public FrameOut(T[] buf, bool endOfStream)
        {
            Buf = buf;
            EndOfStream = endOfStream;
        }

        public T[] Buf { get; }
        public bool EndOfStream { get; }
    }
}
