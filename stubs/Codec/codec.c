/* Stands in for the native Codec.dll, which is not in the repository: the stream table shared
 * by the video and audio streams, the Ogg page queue and the Init calls. */
#include <stdlib.h>
#include <string.h>
#include "codec.h"

#define MAX_STREAMS 256

/* Calls come from several threads. The table lock is held only to find a stream and take its
 * own lock, so a stream can't be freed while another call is using it. */
static pthread_mutex_t table_lock = PTHREAD_MUTEX_INITIALIZER;
static struct stream *table[MAX_STREAMS];

int stream_add(struct stream *s, enum kind kind, uint32_t *streamno)
{
    int result = Failed;
    s->kind = kind;
    pthread_mutex_init(&s->lock, NULL);
    pthread_mutex_lock(&table_lock);
    for (uint32_t i = 0; i < MAX_STREAMS; i++) {
        if (table[i] == NULL) {
            table[i] = s;
            *streamno = i;
            result = Success;
            break;
        }
    }
    pthread_mutex_unlock(&table_lock);
    if (result != Success) pthread_mutex_destroy(&s->lock);
    return result;
}

/* Returns the stream locked, or NULL when streamno is not an open stream of that kind. */
struct stream *stream_get(uint32_t streamno, enum kind kind)
{
    struct stream *s = NULL;
    pthread_mutex_lock(&table_lock);
    if (streamno < MAX_STREAMS && table[streamno] != NULL && table[streamno]->kind == kind) {
        s = table[streamno];
        pthread_mutex_lock(&s->lock);
    }
    pthread_mutex_unlock(&table_lock);
    return s;
}

void stream_put(struct stream *s)
{
    pthread_mutex_unlock(&s->lock);
}

/* Takes the stream out of the table once no call is using it; the caller frees it. */
struct stream *stream_remove(uint32_t streamno, enum kind kind)
{
    struct stream *s = NULL;
    pthread_mutex_lock(&table_lock);
    if (streamno < MAX_STREAMS && table[streamno] != NULL && table[streamno]->kind == kind) {
        s = table[streamno];
        table[streamno] = NULL;
        pthread_mutex_lock(&s->lock);
        pthread_mutex_unlock(&s->lock);
        pthread_mutex_destroy(&s->lock);
    }
    pthread_mutex_unlock(&table_lock);
    return s;
}

/* Frees what every stream holds; safe on a stream that never reached the table. */
void stream_clear(struct stream *s)
{
    while (s->first != NULL) {
        struct page *p = s->first;
        s->first = p->next;
        free(p);
    }
    ogg_stream_clear(&s->os);
}

/* Moves every packet given to the Ogg stream into whole pages for the caller. */
void queue_pages(struct stream *s, int keyframe)
{
    ogg_page og;
    while (ogg_stream_flush(&s->os, &og) != 0) {
        struct page *p = malloc(sizeof(struct page) + og.header_len + og.body_len);
        if (p == NULL) return;
        p->next = NULL;
        p->headerlength = og.header_len;
        p->bodylength = og.body_len;
        p->keyframe = keyframe;
        memcpy(p->data, og.header, og.header_len);
        memcpy(p->data + og.header_len, og.body, og.body_len);
        if (s->last != NULL) s->last->next = p; else s->first = p;
        s->last = p;
    }
}

/* A null buffer gets BufferTooSmall and the lengths and leaves the page waiting; a buffer gets
 * the page (header then body) and Success. */
int32_t next_page(struct stream *s, unsigned char *buffer, int32_t *headerlength,
    int32_t *bodylength, int32_t *keyframe)
{
    struct page *p = s->first;
    if (p == NULL) return SourceBufferIsEmpty;
    *headerlength = p->headerlength;
    *bodylength = p->bodylength;
    if (keyframe != NULL) *keyframe = p->keyframe;
    if (buffer == NULL) return BufferTooSmall;
    memcpy(buffer, p->data, p->headerlength + p->bodylength);
    s->first = p->next;
    if (s->first == NULL) s->last = NULL;
    free(p);
    return Success;
}

/* libogg copies the page, so the caller may free its buffer afterwards. */
int32_t push_page(struct stream *s, const unsigned char *buffer, int32_t headerlength,
    int32_t bodylength)
{
    ogg_page og;
    if (buffer == NULL || headerlength < 27 || bodylength < 0) return WrongParameter;
    og.header = (unsigned char *)buffer;
    og.header_len = headerlength;
    og.body = (unsigned char *)buffer + headerlength;
    og.body_len = bodylength;
    return ogg_stream_pagein(&s->os, &og) == 0 ? Success : InternalOggError;
}

/* Starts a decoding stream's Ogg stream from its header pages. */
int32_t push_headers(struct stream *s, int32_t count, unsigned char **pages,
    const int32_t *headerlengths, const int32_t *bodylengths)
{
    ogg_page og;
    if (count < 1 || pages == NULL || pages[0] == NULL || headerlengths == NULL ||
        bodylengths == NULL || headerlengths[0] < 27)
        return WrongParameter;
    og.header = pages[0];
    og.header_len = headerlengths[0];
    ogg_stream_init(&s->os, ogg_page_serialno(&og));
    for (int32_t i = 0; i < count; i++) {
        int32_t result = push_page(s, pages[i], headerlengths[i], bodylengths[i]);
        if (result != Success) return result;
    }
    return Success;
}

/* Nothing to set up: each stream holds its own codec state. */
EXPORT int32_t InitVideoEncoder(void) { return Success; }
EXPORT int32_t InitVideoDecoder(void) { return Success; }
EXPORT int32_t InitAudioEncoder(void) { return Success; }
EXPORT int32_t InitAudioDecoder(void) { return Success; }
