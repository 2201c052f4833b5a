/*
 * STAND-IN for the hardware vocoder library that part's Module1 binds. It is not a vocoder: each
 * "vocoder" is a pair of byte queues, so speech written in comes out unchanged as channel data and
 * channel data written in comes out unchanged as speech. Nothing is invented.
 *
 * The vocoder list given to Startup is a JSON array with one object per vocoder, for example
 * [{"device":"vocoder1"},{"device":"vocoder2"}]; the objects' contents are not read. Startup returns
 * 0 and makes that many vocoders, or 1 when the text is not such an array (or it is empty).
 */
#include <ctype.h>
#include <pthread.h>
#include <stdbool.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define QUEUE_SIZE 65536

typedef struct
{
    unsigned char data[QUEUE_SIZE];
    int length;
} Queue;

typedef struct
{
    bool captured;
    bool started;
    Queue channel; /* speech in, channel data out */
    Queue speech;  /* channel data in, speech out */
} Vocoder;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Vocoder *vocoders = NULL;
static int count = 0;
static int logLevel = 0;

static const char *skipSpaces(const char *p)
{
    while (isspace((unsigned char)*p)) p++;
    return p;
}

/* Counts the objects of a JSON array of objects, or returns -1 when the text is not one. */
static int countObjects(const char *p)
{
    int n = 0;
    p = skipSpaces(p);
    if (*p++ != '[') return -1;
    p = skipSpaces(p);
    if (*p == ']') return *skipSpaces(p + 1) ? -1 : 0;
    for (;;)
    {
        int depth = 0;
        bool inString = false;
        if (*p != '{') return -1;
        do
        {
            if (*p == '\0') return -1;
            if (inString)
            {
                if (*p == '\\' && p[1]) p++;
                else if (*p == '"') inString = false;
            }
            else if (*p == '"') inString = true;
            else if (*p == '{') depth++;
            else if (*p == '}') depth--;
            p++;
        } while (depth > 0);
        n++;
        p = skipSpaces(p);
        if (*p == ']') return *skipSpaces(p + 1) ? -1 : n;
        if (*p++ != ',') return -1;
        p = skipSpaces(p);
    }
}

int TorvotecVocoderApiStartup(int level, bool flag, const char *json)
{
    int n = json ? countObjects(json) : -1;
    (void)flag;
    if (n <= 0) return 1;
    pthread_mutex_lock(&lock);
    free(vocoders);
    vocoders = calloc(n, sizeof(Vocoder));
    count = n;
    logLevel = level;
    pthread_mutex_unlock(&lock);
    if (logLevel > 0) fprintf(stderr, "vocoder stand-in: %d vocoders\n", n);
    return 0;
}

void TorvotecVocoderApiShutdown(void)
{
    pthread_mutex_lock(&lock);
    free(vocoders);
    vocoders = NULL;
    count = 0;
    pthread_mutex_unlock(&lock);
}

void *TorvotecVocoderApiCaptureVocoder(void)
{
    Vocoder *found = NULL;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < count && !found; i++)
    {
        if (!vocoders[i].captured)
        {
            found = &vocoders[i];
            memset(found, 0, sizeof(Vocoder));
            found->captured = true;
        }
    }
    pthread_mutex_unlock(&lock);
    return found;
}

void TorvotecVocoderApiReleaseVocoder(void *vocoder)
{
    pthread_mutex_lock(&lock);
    ((Vocoder *)vocoder)->captured = false;
    ((Vocoder *)vocoder)->started = false;
    pthread_mutex_unlock(&lock);
}

bool TorvotecVocoderApiStartVocoder(void *vocoder)
{
    pthread_mutex_lock(&lock);
    ((Vocoder *)vocoder)->started = true;
    pthread_mutex_unlock(&lock);
    return true;
}

void TorvotecVocoderApiStopVocoder(void *vocoder)
{
    pthread_mutex_lock(&lock);
    ((Vocoder *)vocoder)->started = false;
    ((Vocoder *)vocoder)->channel.length = 0;
    ((Vocoder *)vocoder)->speech.length = 0;
    pthread_mutex_unlock(&lock);
}

/* Appends what fits; returns the number of bytes taken (0 while the vocoder is stopped). */
static int queueWrite(void *vocoder, Queue *queue, const void *buffer, int size)
{
    int taken = 0;
    pthread_mutex_lock(&lock);
    if (((Vocoder *)vocoder)->started && size > 0)
    {
        taken = size < QUEUE_SIZE - queue->length ? size : QUEUE_SIZE - queue->length;
        memcpy(queue->data + queue->length, buffer, taken);
        queue->length += taken;
    }
    pthread_mutex_unlock(&lock);
    return taken;
}

/* Takes exactly size bytes from the front, or nothing when fewer are queued. */
static bool queueRead(Queue *queue, void *buffer, int size)
{
    bool ok = false;
    pthread_mutex_lock(&lock);
    if (size > 0 && queue->length >= size)
    {
        memcpy(buffer, queue->data, size);
        memmove(queue->data, queue->data + size, queue->length - size);
        queue->length -= size;
        ok = true;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int TorvotecVocoderApiWriteSpeechDataToVocoder(void *vocoder, void *buffer, int size)
{
    return queueWrite(vocoder, &((Vocoder *)vocoder)->channel, buffer, size);
}

bool TorvotecVocoderApiReadChannelDataFromVocoder(void *vocoder, void *buffer, int size)
{
    return queueRead(&((Vocoder *)vocoder)->channel, buffer, size);
}

int TorvotecVocoderApiWriteChannelDataToVocoder(void *vocoder, void *buffer, int size)
{
    return queueWrite(vocoder, &((Vocoder *)vocoder)->speech, buffer, size);
}

bool TorvotecVocoderApiReadSpeechDataFromVocoder(void *vocoder, void *buffer, int size)
{
    return queueRead(&((Vocoder *)vocoder)->speech, buffer, size);
}
