/* Stands in for the native Codec.dll, which is not in the repository: the video streams, Theora
 * in Ogg. Frames are BGR24, 3 bytes a pixel, rows bottom-up going in and top-down coming out. */
#include <stdlib.h>
#include <string.h>
#include <theora/theoraenc.h>
#include <theora/theoradec.h>
#include "codec.h"

/* A keyframe at least every 2 seconds, so a viewer who joins late soon has one. */
#define KEYFRAME_SECONDS 2
/* Leaves room in the granule position for a long pause between two frames. */
#define GRANULE_SHIFT 30

struct video_encoder {
    struct stream base;
    th_enc_ctx *enc;
    th_ycbcr_buffer ycbcr;
    int width, height, fps;
    int64_t frames;     /* frame number the next frame gets */
};

struct video_decoder {
    struct stream base;
    th_dec_ctx *dec;
    th_info info;
};

static void bgr_to_ycbcr(const unsigned char *bgr, int w, int h, th_ycbcr_buffer yuv)
{
    for (int y = 0; y < h; y++) {
        const unsigned char *p = bgr + (size_t)(h - 1 - y) * w * 3;
        unsigned char *luma = yuv[0].data + (size_t)y * yuv[0].stride;
        for (int x = 0; x < w; x++, p += 3)
            luma[x] = ((66 * p[2] + 129 * p[1] + 25 * p[0] + 128) >> 8) + 16;
    }
    /* Each chroma sample is taken from the mean of its 2x2 pixels. */
    for (int y = 0; y < (h + 1) / 2; y++) {
        unsigned char *cb = yuv[1].data + (size_t)y * yuv[1].stride;
        unsigned char *cr = yuv[2].data + (size_t)y * yuv[2].stride;
        for (int x = 0; x < (w + 1) / 2; x++) {
            int b = 0, g = 0, r = 0;
            for (int i = 0; i < 4; i++) {
                int sx = 2 * x + (i & 1), sy = 2 * y + (i >> 1);
                if (sx >= w) sx = w - 1;
                if (sy >= h) sy = h - 1;
                const unsigned char *p = bgr + ((size_t)(h - 1 - sy) * w + sx) * 3;
                b += p[0];
                g += p[1];
                r += p[2];
            }
            cb[x] = ((-38 * r - 74 * g + 112 * b + 512) >> 10) + 128;
            cr[x] = ((112 * r - 94 * g - 18 * b + 512) >> 10) + 128;
        }
    }
}

static unsigned char clamp(int v)
{
    return v < 0 ? 0 : v > 255 ? 255 : v;
}

static void ycbcr_to_bgr(th_ycbcr_buffer yuv, const th_info *info, unsigned char *bgr)
{
    int w = info->pic_width, h = info->pic_height;
    int xshift = yuv[1].width < yuv[0].width, yshift = yuv[1].height < yuv[0].height;
    for (int y = 0; y < h; y++) {
        int fy = y + info->pic_y;
        const unsigned char *luma = yuv[0].data + fy * yuv[0].stride;
        const unsigned char *cb = yuv[1].data + (fy >> yshift) * yuv[1].stride;
        const unsigned char *cr = yuv[2].data + (fy >> yshift) * yuv[2].stride;
        unsigned char *p = bgr + (size_t)y * w * 3;
        for (int x = 0; x < w; x++, p += 3) {
            int fx = x + info->pic_x;
            int c = 298 * (luma[fx] - 16), d = cb[fx >> xshift] - 128, e = cr[fx >> xshift] - 128;
            p[0] = clamp((c + 516 * d + 128) >> 8);
            p[1] = clamp((c - 100 * d - 208 * e + 128) >> 8);
            p[2] = clamp((c + 409 * e + 128) >> 8);
        }
    }
}

static void free_encoder(struct video_encoder *e)
{
    stream_clear(&e->base);
    if (e->enc != NULL) th_encode_free(e->enc);
    free(e->ycbcr[0].data);
    free(e);
}

/* The quality (0-63) drives Theora; bitrate is not used, since a target bitrate would override
 * the quality the user chose. Makes the two header pages ready at once: the identification
 * header, then the comment and setup headers. */
EXPORT int32_t OpenVideoEncodingStream(uint32_t *streamno, int32_t framewidth,
    int32_t frameheight, int32_t bitrate, int32_t quality, int32_t fps)
{
    th_info info;
    th_comment tc;
    ogg_packet op;
    int r;
    (void)bitrate;
    if (streamno == NULL || framewidth <= 0 || frameheight <= 0 || fps <= 0 ||
        quality < 0 || quality > 63)
        return WrongParameter;
    struct video_encoder *e = calloc(1, sizeof *e);
    if (e == NULL) return Failed;
    e->width = framewidth;
    e->height = frameheight;
    e->fps = fps;

    th_info_init(&info);
    info.frame_width = (framewidth + 15) & ~15;
    info.frame_height = (frameheight + 15) & ~15;
    info.pic_width = framewidth;
    info.pic_height = frameheight;
    info.pic_x = 0;
    info.pic_y = 0;
    info.fps_numerator = fps;
    info.fps_denominator = 1;
    info.pixel_fmt = TH_PF_420;
    info.colorspace = TH_CS_UNSPECIFIED;
    info.target_bitrate = 0;
    info.quality = quality;
    info.keyframe_granule_shift = GRANULE_SHIFT;
    e->enc = th_encode_alloc(&info);

    /* The planes cover the whole padded frame; the encoder reads only the picture. */
    size_t lsize = (size_t)info.frame_width * info.frame_height;
    e->ycbcr[0].data = malloc(lsize * 3 / 2);
    if (e->enc == NULL || e->ycbcr[0].data == NULL) {
        free_encoder(e);
        return Failed;
    }
    e->ycbcr[0].width = e->ycbcr[0].stride = info.frame_width;
    e->ycbcr[0].height = info.frame_height;
    for (int i = 1; i < 3; i++) {
        e->ycbcr[i].width = e->ycbcr[i].stride = info.frame_width / 2;
        e->ycbcr[i].height = info.frame_height / 2;
        e->ycbcr[i].data = e->ycbcr[0].data + lsize + (i - 1) * lsize / 4;
    }
    memset(e->ycbcr[0].data, 16, lsize);
    memset(e->ycbcr[1].data, 128, lsize / 2);

    ogg_stream_init(&e->base.os, rand());
    th_comment_init(&tc);
    while ((r = th_encode_flushheader(e->enc, &tc, &op)) > 0) {
        ogg_stream_packetin(&e->base.os, &op);
        if (op.b_o_s) queue_pages(&e->base, 0);
    }
    th_comment_clear(&tc);
    queue_pages(&e->base, 0);
    if (r < 0 || stream_add(&e->base, VIDEO_ENCODER, streamno) != Success) {
        free_encoder(e);
        return Failed;
    }
    return Success;
}

EXPORT int32_t CloseVideoEncodingStream(uint32_t streamno)
{
    struct video_encoder *e = (struct video_encoder *)stream_remove(streamno, VIDEO_ENCODER);
    if (e == NULL) return WrongStreamNumber;
    free_encoder(e);
    return Success;
}

/* The frame is placed by its time: when frames were skipped since the last one, duplicates of
 * this frame fill the gap after it, so the page's granule position says this frame's time. The
 * frame and its duplicates go out as one page (more only if they don't fit). */
EXPORT int32_t EncodeRGBFrame(uint32_t streamno, const unsigned char *buffer, uint64_t mseconds)
{
    ogg_packet op;
    int keyframe = 0, result = Success;
    if (buffer == NULL) return WrongParameter;
    struct video_encoder *e = (struct video_encoder *)stream_get(streamno, VIDEO_ENCODER);
    if (e == NULL) return WrongStreamNumber;

    bgr_to_ycbcr(buffer, e->width, e->height, e->ycbcr);
    int64_t frame = (int64_t)((mseconds * e->fps + 500) / 1000);
    int64_t gap = frame - e->frames;
    int dup = gap <= 0 ? 0 : gap < (1 << GRANULE_SHIFT) - 2 ? (int)gap : (1 << GRANULE_SHIFT) - 2;
    /* A run of duplicates must be shorter than the keyframe distance; a longer one makes this
     * frame a keyframe. */
    ogg_uint32_t distance = KEYFRAME_SECONDS * e->fps;
    if ((ogg_uint32_t)dup >= distance) distance = dup + 1;
    th_encode_ctl(e->enc, TH_ENCCTL_SET_KEYFRAME_FREQUENCY_FORCE, &distance, sizeof distance);
    th_encode_ctl(e->enc, TH_ENCCTL_SET_DUP_COUNT, &dup, sizeof dup);
    if (th_encode_ycbcr_in(e->enc, e->ycbcr) != 0) {
        result = Failed;
    } else {
        while (th_encode_packetout(e->enc, 0, &op) > 0) {
            if (th_packet_iskeyframe(&op) == 1) keyframe = 1;
            ogg_stream_packetin(&e->base.os, &op);
        }
        queue_pages(&e->base, keyframe);
        e->frames += 1 + dup;
    }
    stream_put(&e->base);
    return result;
}

EXPORT int32_t GetEncodedVideoPage(uint32_t streamno, unsigned char *buffer,
    int32_t *headerlength, int32_t *bodylength, int32_t *keyframe)
{
    struct stream *s = stream_get(streamno, VIDEO_ENCODER);
    if (s == NULL) return WrongStreamNumber;
    int32_t result = next_page(s, buffer, headerlength, bodylength, keyframe);
    stream_put(s);
    return result;
}

static void free_decoder(struct video_decoder *d)
{
    stream_clear(&d->base);
    if (d->dec != NULL) th_decode_free(d->dec);
    th_info_clear(&d->info);
    free(d);
}

EXPORT int32_t OpenVideoDecodingStream(uint32_t *streamno, int32_t count, unsigned char **headerpages,
    const int32_t *headerlengths, const int32_t *bodylengths)
{
    th_comment tc;
    th_setup_info *setup = NULL;
    ogg_packet op;
    int r;
    if (streamno == NULL) return WrongParameter;
    struct video_decoder *d = calloc(1, sizeof *d);
    if (d == NULL) return Failed;
    th_info_init(&d->info);
    int32_t result = push_headers(&d->base, count, headerpages, headerlengths, bodylengths);
    if (result != Success) {
        free_decoder(d);
        return result;
    }
    th_comment_init(&tc);
    while ((r = ogg_stream_packetout(&d->base.os, &op)) != 0) {
        if (r < 0 || th_decode_headerin(&d->info, &tc, &setup, &op) < 0) break;
    }
    th_comment_clear(&tc);
    if (setup != NULL) d->dec = th_decode_alloc(&d->info, setup);
    th_setup_free(setup);
    if (d->dec == NULL || stream_add(&d->base, VIDEO_DECODER, streamno) != Success) {
        free_decoder(d);
        return Failed;
    }
    return Success;
}

EXPORT int32_t CloseVideoDecodingStream(uint32_t streamno)
{
    struct video_decoder *d = (struct video_decoder *)stream_remove(streamno, VIDEO_DECODER);
    if (d == NULL) return WrongStreamNumber;
    free_decoder(d);
    return Success;
}

EXPORT int32_t PushEncodedBuffer(uint32_t streamno, const unsigned char *buffer,
    int32_t headerlength, int32_t bodylength)
{
    struct stream *s = stream_get(streamno, VIDEO_DECODER);
    if (s == NULL) return WrongStreamNumber;
    int32_t result = push_page(s, buffer, headerlength, bodylength);
    stream_put(s);
    return result;
}

/* Decodes every packet waiting, which is one frame with its duplicates for a page of ours.
 * Returns how many packets were taken; *picture tells whether a frame (or a duplicate, when a
 * long run of them fills a page of its own) came out. Header packets (a recording's first
 * page, pushed again when seeking) count, with time 0. */
static int decode_waiting(struct video_decoder *d, int *picture, int32_t *keyframe, uint64_t *ms)
{
    ogg_packet op;
    ogg_int64_t granulepos;
    int r, taken = 0;
    *picture = 0;
    *keyframe = 0;
    *ms = 0;
    while ((r = ogg_stream_packetout(&d->base.os, &op)) != 0) {
        if (r < 0) continue;    /* a gap in the pages */
        taken++;
        r = th_decode_packetin(d->dec, &op, &granulepos);
        if (r == 0 || r == TH_DUPFRAME) {
            *picture = 1;
            if (th_packet_iskeyframe(&op) == 1) *keyframe = 1;
            /* After a gap in the pages the decoder's own count is off; the page's last packet
             * carries the right granule position. */
            if (op.granulepos >= 0 && op.granulepos != granulepos) {
                granulepos = op.granulepos;
                th_decode_ctl(d->dec, TH_DECCTL_SET_GRANPOS, &granulepos, sizeof granulepos);
            }
            ogg_int64_t frame = th_granule_frame(d->dec, granulepos);
            *ms = frame < 0 ? 0 : (uint64_t)frame * 1000 * d->info.fps_denominator / d->info.fps_numerator;
        }
    }
    return taken;
}

/* Success only when a picture came out; the keyframe flag and time in milliseconds go with it. */
EXPORT int32_t PopRGBFrame(uint32_t streamno, unsigned char *buffer, int32_t *keyframe,
    uint64_t *granulepos)
{
    th_ycbcr_buffer yuv;
    int picture;
    int32_t result = SourceBufferIsEmpty;
    if (buffer == NULL) return WrongParameter;
    struct video_decoder *d = (struct video_decoder *)stream_get(streamno, VIDEO_DECODER);
    if (d == NULL) return WrongStreamNumber;
    decode_waiting(d, &picture, keyframe, granulepos);
    if (picture && th_decode_ycbcr_out(d->dec, yuv) == 0) {
        ycbcr_to_bgr(yuv, &d->info, buffer);
        result = Success;
    }
    stream_put(&d->base);
    return result;
}

/* Like PopRGBFrame without the picture: decodes what is waiting and tells its keyframe flag and
 * time. */
EXPORT int32_t PopVideoFrameInfo(uint32_t streamno, int32_t *keyframe, uint64_t *granulepos)
{
    int picture;
    struct video_decoder *d = (struct video_decoder *)stream_get(streamno, VIDEO_DECODER);
    if (d == NULL) return WrongStreamNumber;
    int taken = decode_waiting(d, &picture, keyframe, granulepos);
    stream_put(&d->base);
    return taken > 0 ? Success : SourceBufferIsEmpty;
}

EXPORT int32_t VideoDecodingStreamGet(uint32_t streamno, int32_t param, int32_t *value)
{
    struct video_decoder *d = (struct video_decoder *)stream_get(streamno, VIDEO_DECODER);
    if (d == NULL) return WrongStreamNumber;
    int32_t result = Success;
    if (param == VideoWidth) *value = d->info.pic_width;
    else if (param == VideoHeight) *value = d->info.pic_height;
    else result = WrongParameter;
    stream_put(&d->base);
    return result;
}
