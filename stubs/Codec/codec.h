/* Stands in for the native Codec.dll, which is not in the repository: built as libCodec.so,
 * it gives src/Codec.cs's entry points over libogg, libtheora and libspeex. */
#ifndef CODEC_H
#define CODEC_H

#include <stdint.h>
#include <pthread.h>
#include <ogg/ogg.h>

#define EXPORT __attribute__((visibility("default")))

/* Codec.CodecResults, in the same order. */
enum {
    Success = 0, Failed, AlreadyInitialized, InternalOggError, BufferTooSmall, WrongStreamNumber,
    SourceBufferIsEmpty, MoreDataAvailable, WrongParameter, StreamIsNotInitializedYet,
    SamplingRateTooHigh, SamplingRateTooLow
};

/* Codec.StreamParameters, in the same order. */
enum {
    VideoWidth = 0, VideoHeight, FrameWidth, FrameHeight, FrameOffsetX, FrameOffsetY, FPS,
    Bitrate, Quality, PCMBufferSize, Channels, FramesPerPacket, SamplingRate
};

enum kind { VIDEO_ENCODER = 1, VIDEO_DECODER, AUDIO_ENCODER, AUDIO_DECODER };

/* One Ogg page waiting for the caller: header then body in data. */
struct page {
    struct page *next;
    int32_t headerlength, bodylength, keyframe;
    unsigned char data[];
};

/* Common head of every stream; each kind puts its own fields after it. */
struct stream {
    enum kind kind;
    pthread_mutex_t lock;
    ogg_stream_state os;
    struct page *first, *last;      /* encoders: pages not fetched yet */
};

int stream_add(struct stream *s, enum kind kind, uint32_t *streamno);
struct stream *stream_get(uint32_t streamno, enum kind kind);
void stream_put(struct stream *s);
struct stream *stream_remove(uint32_t streamno, enum kind kind);
void stream_clear(struct stream *s);

void queue_pages(struct stream *s, int keyframe);
int32_t next_page(struct stream *s, unsigned char *buffer, int32_t *headerlength,
    int32_t *bodylength, int32_t *keyframe);
int32_t push_page(struct stream *s, const unsigned char *buffer, int32_t headerlength,
    int32_t bodylength);
int32_t push_headers(struct stream *s, int32_t count, unsigned char **pages,
    const int32_t *headerlengths, const int32_t *bodylengths);

#endif
