/* Stand-in for a decoder plugin: the eight LTTEDecoder_* exports that DecoderPlugin loads,
   handing the work on to libsndfile. It always gives 16-bit PCM. */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <sndfile.h>

static SNDFILE *file;
static SF_INFO info;

/* File names arrive as zero-terminated UTF-16; libsndfile opens UTF-8 paths. */
static SNDFILE *open_file(const uint16_t *filename, SF_INFO *fileinfo)
{
    size_t len = 0;
    while (filename[len])
        len++;
    size_t inleft = len * 2, outleft = len * 3 + 1;
    char *in = (char *)filename, *path = calloc(outleft, 1), *out = path;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &inleft, &out, &outleft);
    iconv_close(cd);
    fileinfo->format = 0;
    SNDFILE *f = sf_open(path, SFM_READ, fileinfo);
    free(path);
    return f;
}

void LTTEDecoder_CloseFile(void)
{
    if (file)
        sf_close(file);
    file = NULL;
}

int LTTEDecoder_TestFile(const uint16_t *filename)
{
    SF_INFO fileinfo;
    SNDFILE *f = open_file(filename, &fileinfo);
    if (f)
        sf_close(f);
    return f != NULL;
}

int LTTEDecoder_OpenFile(const uint16_t *filename)
{
    LTTEDecoder_CloseFile();
    file = open_file(filename, &info);
    return file != NULL;
}

uint32_t LTTEDecoder_GetFrequency(void) { return info.samplerate; }

uint16_t LTTEDecoder_GetBit(void) { return 16; }

uint8_t LTTEDecoder_GetChannel(void) { return info.channels; }

int LTTEDecoder_GetSampleLength(void) { return info.frames; }

int LTTEDecoder_Decode(uint8_t *buffer, int buffersize)
{
    if (!file)
        return -1;
    int framesize = 2 * info.channels;
    return sf_readf_short(file, (short *)buffer, buffersize / framesize) * framesize;
}
