/* Stands in for the native Codec.dll, which is not in the repository: the audio streams, Speex
 * wideband (16 kHz, mono, 16-bit PCM) in Ogg. */
#include <stdlib.h>
#include <string.h>
#include <speex/speex.h>
#include <speex/speex_header.h>
#include "codec.h"

#define MAX_FRAME_SIZE 320      /* samples in a wideband frame */
#define MAX_PACKET 2048

struct audio_encoder {
    struct stream base;
    void *enc;
    SpeexBits bits;
    int frame_size, frames_per_packet, frames_in_packet;
    int filled;                 /* bytes of pcm waiting for a whole frame */
    spx_int16_t pcm[MAX_FRAME_SIZE];
    ogg_int64_t samples, packetno;
};

struct audio_decoder {
    struct stream base;
    void *dec;
    SpeexBits bits;
    int rate, channels, frame_size, frames_per_packet, frames_left;
};

static void free_encoder(struct audio_encoder *e)
{
    stream_clear(&e->base);
    if (e->enc != NULL) {
        speex_encoder_destroy(e->enc);
        speex_bits_destroy(&e->bits);
    }
    free(e);
}

static void put_packet(struct audio_encoder *e, unsigned char *data, long bytes, int bos)
{
    ogg_packet op;
    op.packet = data;
    op.bytes = bytes;
    op.b_o_s = bos;
    op.e_o_s = 0;
    op.granulepos = e->samples;
    op.packetno = e->packetno++;
    ogg_stream_packetin(&e->base.os, &op);
    queue_pages(&e->base, 0);
}

/* Makes the two header pages ready at once: the Speex header, then the comment header. */
EXPORT int32_t OpenAudioEncodingStream(uint32_t *streamno, int32_t samplerate, int32_t channels,
    int32_t bits, int32_t quality, int32_t framesperpacket, int32_t vad)
{
    const SpeexMode *mode = speex_lib_get_mode(SPEEX_MODEID_WB);
    SpeexHeader header;
    int size, rate = samplerate, on = vad != 0;
    if (samplerate > 16000) return SamplingRateTooHigh;
    if (samplerate < 16000) return SamplingRateTooLow;
    if (streamno == NULL || channels != 1 || bits != 16 || quality < 0 || quality > 10 ||
        framesperpacket < 1 || framesperpacket > 10)
        return WrongParameter;
    struct audio_encoder *e = calloc(1, sizeof *e);
    if (e == NULL) return Failed;
    e->enc = speex_encoder_init(mode);
    if (e->enc == NULL) {
        free(e);
        return Failed;
    }
    speex_bits_init(&e->bits);
    /* Speex's wideband quality 0 sends only comfort noise; the app's Low (0) gets its lowest speech. */
    if (quality == 0) quality = 1;
    speex_encoder_ctl(e->enc, SPEEX_SET_QUALITY, &quality);
    speex_encoder_ctl(e->enc, SPEEX_SET_VAD, &on);
    speex_encoder_ctl(e->enc, SPEEX_SET_SAMPLING_RATE, &rate);
    speex_encoder_ctl(e->enc, SPEEX_GET_FRAME_SIZE, &e->frame_size);
    e->frames_per_packet = framesperpacket;

    ogg_stream_init(&e->base.os, rand());
    speex_init_header(&header, samplerate, 1, mode);
    header.frames_per_packet = framesperpacket;
    char *packet = speex_header_to_packet(&header, &size);
    put_packet(e, (unsigned char *)packet, size, 1);
    speex_header_free(packet);

    /* Comment header: vendor string length and text, then no comments. */
    const char *vendor;
    speex_lib_ctl(SPEEX_LIB_GET_VERSION_STRING, &vendor);
    uint32_t vlen = strlen(vendor);
    unsigned char comment[8 + 64] = { 0 };
    if (vlen > 64) vlen = 64;
    for (int i = 0; i < 4; i++) comment[i] = vlen >> (8 * i);
    memcpy(comment + 4, vendor, vlen);
    put_packet(e, comment, 8 + vlen, 0);

    if (e->frame_size > MAX_FRAME_SIZE || stream_add(&e->base, AUDIO_ENCODER, streamno) != Success) {
        free_encoder(e);
        return Failed;
    }
    return Success;
}

EXPORT int32_t CloseAudioEncodingStream(uint32_t streamno)
{
    struct audio_encoder *e = (struct audio_encoder *)stream_remove(streamno, AUDIO_ENCODER);
    if (e == NULL) return WrongStreamNumber;
    free_encoder(e);
    return Success;
}

/* Takes any number of PCM bytes; each whole frame is encoded, and each packet of
 * framesperpacket frames goes out as one page. */
EXPORT int32_t EncodePCMSample(uint32_t streamno, const unsigned char *buffer, int32_t length)
{
    unsigned char packet[MAX_PACKET];
    if (buffer == NULL || length < 0) return WrongParameter;
    struct audio_encoder *e = (struct audio_encoder *)stream_get(streamno, AUDIO_ENCODER);
    if (e == NULL) return WrongStreamNumber;
    int frame_bytes = e->frame_size * 2;
    while (length > 0) {
        int n = frame_bytes - e->filled < length ? frame_bytes - e->filled : length;
        memcpy((unsigned char *)e->pcm + e->filled, buffer, n);
        e->filled += n;
        buffer += n;
        length -= n;
        if (e->filled < frame_bytes) break;
        e->filled = 0;
        speex_encode_int(e->enc, e->pcm, &e->bits);
        e->samples += e->frame_size;
        if (++e->frames_in_packet < e->frames_per_packet) continue;
        e->frames_in_packet = 0;
        int bytes = speex_bits_write(&e->bits, (char *)packet, sizeof packet);
        speex_bits_reset(&e->bits);
        put_packet(e, packet, bytes, 0);
    }
    stream_put(&e->base);
    return Success;
}

/* Same as EncodePCMSample here. */
EXPORT int32_t EncodePCMSampleFast(uint32_t streamno, const unsigned char *buffer, int32_t length)
{
    return EncodePCMSample(streamno, buffer, length);
}

EXPORT int32_t GetEncodedAudioSample(uint32_t streamno, unsigned char *buffer,
    int32_t *headerlength, int32_t *bodylength)
{
    struct stream *s = stream_get(streamno, AUDIO_ENCODER);
    if (s == NULL) return WrongStreamNumber;
    int32_t result = next_page(s, buffer, headerlength, bodylength, NULL);
    stream_put(s);
    return result;
}

static void free_decoder(struct audio_decoder *d)
{
    stream_clear(&d->base);
    if (d->dec != NULL) {
        speex_decoder_destroy(d->dec);
        speex_bits_destroy(&d->bits);
    }
    free(d);
}

EXPORT int32_t OpenAudioDecodingStream(uint32_t *streamno, int32_t count, unsigned char **headerpages,
    const int32_t *headerlengths, const int32_t *bodylengths)
{
    ogg_packet op;
    if (streamno == NULL) return WrongParameter;
    struct audio_decoder *d = calloc(1, sizeof *d);
    if (d == NULL) return Failed;
    int32_t result = push_headers(&d->base, count, headerpages, headerlengths, bodylengths);
    if (result != Success) {
        free_decoder(d);
        return result;
    }
    SpeexHeader *header = NULL;
    if (ogg_stream_packetout(&d->base.os, &op) == 1)
        header = speex_packet_to_header((char *)op.packet, op.bytes);
    if (header != NULL && header->mode >= 0 && header->mode < SPEEX_NB_MODES &&
        header->nb_channels == 1) {
        d->dec = speex_decoder_init(speex_lib_get_mode(header->mode));
        d->rate = header->rate;
        d->channels = header->nb_channels;
        d->frames_per_packet = header->frames_per_packet > 0 ? header->frames_per_packet : 1;
    }
    speex_header_free(header);
    /* The comment header carries nothing we use. */
    while (ogg_stream_packetout(&d->base.os, &op) != 0)
        ;
    if (d->dec != NULL) {
        speex_bits_init(&d->bits);
        speex_decoder_ctl(d->dec, SPEEX_GET_FRAME_SIZE, &d->frame_size);
    }
    if (d->dec == NULL || d->frame_size > MAX_FRAME_SIZE ||
        stream_add(&d->base, AUDIO_DECODER, streamno) != Success) {
        free_decoder(d);
        return Failed;
    }
    return Success;
}

EXPORT int32_t CloseAudioDecodingStream(uint32_t streamno)
{
    struct audio_decoder *d = (struct audio_decoder *)stream_remove(streamno, AUDIO_DECODER);
    if (d == NULL) return WrongStreamNumber;
    free_decoder(d);
    return Success;
}

EXPORT int32_t PushEncodedAudio(uint32_t streamno, const unsigned char *buffer,
    int32_t headerlength, int32_t bodylength)
{
    struct stream *s = stream_get(streamno, AUDIO_DECODER);
    if (s == NULL) return WrongStreamNumber;
    int32_t result = push_page(s, buffer, headerlength, bodylength);
    stream_put(s);
    return result;
}

/* One frame of 16-bit PCM a call (640 bytes for wideband); SourceBufferIsEmpty when every
 * packet pushed so far has been played out. */
EXPORT int32_t PopPCMFrame(uint32_t streamno, unsigned char *buffer, int32_t *copied)
{
    ogg_packet op;
    spx_int16_t pcm[MAX_FRAME_SIZE];
    int32_t result = SourceBufferIsEmpty;
    if (buffer == NULL || copied == NULL) return WrongParameter;
    struct audio_decoder *d = (struct audio_decoder *)stream_get(streamno, AUDIO_DECODER);
    if (d == NULL) return WrongStreamNumber;
    *copied = 0;
    while (1) {
        if (d->frames_left > 0) {
            d->frames_left--;
            if (speex_decode_int(d->dec, &d->bits, pcm) == 0 && speex_bits_remaining(&d->bits) >= 0) {
                memcpy(buffer, pcm, d->frame_size * 2);
                *copied = d->frame_size * 2;
                result = Success;
                break;
            }
            d->frames_left = 0;     /* the rest of a broken packet is dropped */
            continue;
        }
        int r = ogg_stream_packetout(&d->base.os, &op);
        if (r == 0) break;
        if (r < 0) continue;        /* a gap in the pages */
        speex_bits_read_from(&d->bits, (char *)op.packet, op.bytes);
        d->frames_left = d->frames_per_packet;
    }
    stream_put(&d->base);
    return result;
}

EXPORT int32_t AudioDecodingStreamGet(uint32_t streamno, int32_t param, int32_t *value)
{
    struct audio_decoder *d = (struct audio_decoder *)stream_get(streamno, AUDIO_DECODER);
    if (d == NULL) return WrongStreamNumber;
    int32_t result = Success;
    if (param == SamplingRate) *value = d->rate;
    else if (param == Channels) *value = d->channels;
    else if (param == PCMBufferSize) *value = d->frame_size * d->channels * 2;
    else result = WrongParameter;
    stream_put(&d->base);
    return result;
}
