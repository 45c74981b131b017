/*
 * Declares P/Invoke bindings to the native Codec.dll for video and audio encoding and decoding and
 * for echo cancellation. Every native call returns a CodecResults status rather than throwing, so
 * callers must check it after each call. Streams are opened with an out stream number that each
 * later call for that stream passes back. Each of the four encoder and decoder kinds has its own
 * Init call, followed by open, encode or push, get or pop, and close. Encoded data moves as pages
 * or samples split into a header length and a body length.
 */
using System;
using System.Runtime.InteropServices;

namespace Client
{
    static class Codec
    {
        /// <summary>
        /// Status returned by every native call. Success is 0 and the rest number upward in
        /// declaration order, so the order must stay in step with the native library's values.
        /// </summary>
        public enum CodecResults
        {
            Success = 0,
            Failed,
            AlreadyInitialized,
            InternalOggError,
            BufferTooSmall,
            WrongStreamNumber,
            SourceBufferIsEmpty,
            MoreDataAvailable,
            WrongParameter,
            StreamIsNotInitializedYet,
            SamplingRateTooHigh,
            SamplingRateTooLow
        }

        /// <summary>
        /// Selector passed to VideoDecodingStreamGet and AudioDecodingStreamGet. Its numeric values
        /// start at 0 and cross the native boundary as they are, so members must not be reordered.
        /// </summary>
        public enum StreamParameters
        {
            VideoWidth = 0,
            VideoHeight,
            FrameWidth,
            FrameHeight,
            FrameOffsetX,
            FrameOffsetY,
            FPS,
            Bitrate,
            Quality,
            PCMBufferSize,
            Channels,
            FramesPerPacket,
            SamplingRate,
        }

        //Initializing
        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults InitVideoEncoder();

        /// <summary>
        /// Returns the new stream's number through streamno. EncodeRGBFrame, GetEncodedVideoPage
        /// and CloseVideoEncodingStream identify the stream by that number.
        /// </summary>
        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults OpenVideoEncodingStream(out UInt32 streamno, 
            Int32 framewidth,
            Int32 frameheight,
            Int32 bitrate,
            Int32 quality,
            Int32 fps);

        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults CloseVideoEncodingStream(UInt32 streamno);

        /// <summary>
        /// The buffer must hold one whole frame at the stream's frame size; at 3 bytes per pixel, a
        /// 320x240 frame needs 320*240*3 = 230400 bytes.
        /// </summary>
        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults EncodeRGBFrame(
            UInt32 streamno,
            IntPtr buffer, //3 bytes per pixel
            UInt64 mseconds);   //time from stream start, 0 - first frame, to full length in milliseconds

        /// <summary>
        /// Copies one encoded page into buffer and reports its header and body byte counts and a
        /// key-frame flag. These are the same lengths that PushEncodedBuffer takes on the decoding
        /// side.
        /// </summary>
        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults GetEncodedVideoPage(
            UInt32 streamno,
            IntPtr buffer,
            out Int32 headerlength,
            out Int32 bodylength,
            out bool keyframe);

        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults InitVideoDecoder();

        /// <summary>
        /// headerpages, headerlengths and bodylengths are parallel arrays. Entry i of each
        /// describes the same page, and each array needs at least count entries.
        /// </summary>
        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults OpenVideoDecodingStream(out UInt32 streamno,
            Int32 count,
            IntPtr[] headerpages,
            Int32[] headerlengths,
            Int32[] bodylengths);

        /// <summary>
        /// Feeds one encoded page, split into header and body lengths, into an open decoding
        /// stream. Decoded frames are then taken out with PopRGBFrame or PopVideoFrameInfo.
        /// </summary>
        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults PushEncodedBuffer(UInt32 streamno,
            IntPtr buffer,
            Int32 headerlength,
            Int32 bodylength);

        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults CloseVideoDecodingStream(UInt32 streamno);

        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults PopRGBFrame(
            UInt32 streamno,
            IntPtr buffer,
            out bool keyframe,
            out UInt64 granulepos);

        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults PopVideoFrameInfo(
            UInt32 streamno,
            out bool keyframe,
            out UInt64 granulepos);

        /// <summary>
        /// Reads one StreamParameters value, such as FrameWidth or FPS, from an open decoding
        /// stream by its stream number.
        /// </summary>
        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults VideoDecodingStreamGet(
            UInt32 streamno,
            StreamParameters param,
            out Int32 value);

        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults InitAudioEncoder();

        /// <summary>
        /// samplerate, channels and bits describe the PCM input. vad is passed to the native side
        /// as a marshalled bool.
        /// </summary>
        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults OpenAudioEncodingStream(out UInt32 streamno,
                Int32 samplerate,
                Int32 channels,
                Int32 bits,
                Int32 quality,
                Int32 framesperpacket,
                bool vad);

        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults CloseAudioEncodingStream(UInt32 streamno);

        /// <summary>
        /// EncodePCMSample and EncodePCMSampleFast each have this IntPtr form and a byte[] form
        /// further down. With the byte[] form, the marshaller passes a managed array directly.
        /// </summary>
        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults EncodePCMSample(
            UInt32 streamno,
            IntPtr buffer,
            Int32 length);

        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults EncodePCMSampleFast(
            UInt32 streamno,
            IntPtr buffer,
            Int32 length);
        
        /// <summary>
        /// Also declared below with a byte[] buffer. This IntPtr form needs the caller to supply
        /// native memory large enough for headerlength plus bodylength.
        /// </summary>
        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults GetEncodedAudioSample(
            UInt32 streamno,
            IntPtr buffer,
            out Int32 headerlength,
            out Int32 bodylength);

        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults InitAudioDecoder();

        /// <summary>
        /// Takes the same parallel-array layout as OpenVideoDecodingStream: entry i of each array
        /// belongs to the same header page.
        /// </summary>
        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults OpenAudioDecodingStream(out UInt32 streamno,
            Int32 count,
            IntPtr[] headerpages,
            Int32[] headerlengths,
            Int32[] bodylengths);

        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults CloseAudioDecodingStream(UInt32 streamno);
        

        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults PushEncodedAudio(UInt32 streamno,
            IntPtr buffer,
            Int32 headerlength,
            Int32 bodylength);

        /// <summary>
        /// copied receives the byte count the call reports writing into buffer.
        /// </summary>
        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults PopPCMFrame(UInt32 streamno,
            IntPtr buffer,
            out Int32 copied);

        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults AudioDecodingStreamGet(
            UInt32 streamno,
            StreamParameters param,
            out Int32 value);

        /// <summary>
        /// AECPlayBackFrame takes one input frame, and AECCaptureFrame takes an input frame and
        /// fills an output frame. AECReset and AECClose act on the state set up here, and none of
        /// these AEC calls takes a stream number.
        /// </summary>
        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults AECInit(int framesize, int samplerate);

        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults AECPlayBackFrame(
            [In(), MarshalAs(UnmanagedType.LPArray, SizeConst = 2)]byte[] frame);

        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults AECCaptureFrame(
            [In(), MarshalAs(UnmanagedType.LPArray, SizeConst = 2)]byte[] inframe,
            [Out(), MarshalAs(UnmanagedType.LPArray, SizeConst = 2)]byte[] outframe);

        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults AECReset();

        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults AECClose();

        /// <summary>
        /// In this byte[] form, the array is marshalled as a C array pointer, so length must not
        /// exceed the array's size.
        /// </summary>
        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults EncodePCMSample(
            UInt32 streamno,
            [In(), MarshalAs(UnmanagedType.LPArray, SizeConst = 2)]byte[] buffer,
            Int32 length);

        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults EncodePCMSampleFast(
            UInt32 streamno,
            [In(), MarshalAs(UnmanagedType.LPArray, SizeConst = 2)]byte[] buffer,
            Int32 length);

        /// <summary>
        /// The buffer is marked Out, so bytes the native side writes are copied back into the
        /// managed array after the call.
        /// </summary>
        [DllImport("Codec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern CodecResults GetEncodedAudioSample(
            UInt32 streamno,
            [Out(), MarshalAs(UnmanagedType.LPArray, SizeConst = 2)]byte[] buffer,
            out Int32 headerlength,
            out Int32 bodylength);

    }
}
