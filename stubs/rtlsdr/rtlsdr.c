/*
 * Stand-in for an RTL-SDR dongle: the native library "rtlsdr" that src/RtlSdr.cs binds, built
 * as librtlsdr.so for machines with no dongle. It exports the calls RtlNative declares and
 * synthesises the 8-bit unsigned I/Q stream a dongle would deliver.
 *
 * RTLSDR_SIGNALS names a text file of the signals on the air, read when the device opens, one a
 * line: frequency in Hz, level in dBFS before tuner gain, modulation (CW, AM, FM or WFM) and the
 * modulating tone in Hz. With the setting one device is present; without it, none.
 */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MAX_SIGNALS 32
#define GAIN_COUNT 29
#define DEFAULT_BUF_LEN 262144
#define NOISE_RMS 0.0003        /* at the antenna, before tuner gain */
#define ADC_NOISE_RMS 0.004     /* half a step of the 8-bit converter */

enum modulation { MOD_CW, MOD_AM, MOD_FM, MOD_WFM };

struct signal {
    double hz, amplitude, tone;
    enum modulation mod;
    double phase, tone_phase;
};

typedef struct rtlsdr_dev {
    struct signal signals[MAX_SIGNALS];
    int signal_count;
    volatile uint32_t center_hz, rate;
    volatile int ppm, gain, manual_gain, direct, bias_tee, agc;
    volatile int cancel;
    uint32_t noise_state;
} rtlsdr_dev_t;

typedef void (*rtlsdr_read_async_cb_t)(unsigned char *buf, uint32_t len, void *ctx);

/* Gains in tenths of a dB, ascending: 0 to 50.4 dB in 1.8 dB steps. */
static int gain_at(int i) { return i * 18; }

uint32_t rtlsdr_get_device_count(void)
{
    return getenv("RTLSDR_SIGNALS") != NULL ? 1 : 0;
}

int rtlsdr_get_device_usb_strings(uint32_t index, char *manufact, char *product, char *serial)
{
    if (index >= rtlsdr_get_device_count()) return -1;
    if (manufact) strcpy(manufact, "Stand-in");
    if (product) strcpy(product, "RTL-SDR signal synthesiser");
    if (serial) strcpy(serial, "00000001");
    return 0;
}

static void read_signals(rtlsdr_dev_t *d, const char *path)
{
    FILE *f = fopen(path, "r");
    char line[256], mod[16];
    double hz, level, tone;
    if (!f) return;
    while (d->signal_count < MAX_SIGNALS && fgets(line, sizeof line, f)) {
        if (sscanf(line, "%lf %lf %15s %lf", &hz, &level, mod, &tone) != 4) continue;
        struct signal *s = &d->signals[d->signal_count++];
        memset(s, 0, sizeof *s);
        s->hz = hz; s->amplitude = pow(10.0, level / 20.0); s->tone = tone;
        s->mod = !strcmp(mod, "AM") ? MOD_AM : !strcmp(mod, "FM") ? MOD_FM : !strcmp(mod, "WFM") ? MOD_WFM : MOD_CW;
    }
    fclose(f);
}

int rtlsdr_open(rtlsdr_dev_t **dev, uint32_t index)
{
    const char *path = getenv("RTLSDR_SIGNALS");
    *dev = NULL;
    if (!path || index >= rtlsdr_get_device_count()) return -1;
    rtlsdr_dev_t *d = calloc(1, sizeof *d);
    if (!d) return -1;
    d->center_hz = 100000000; d->rate = 2048000; d->noise_state = 2463534242u;
    read_signals(d, path);
    *dev = d;
    return 0;
}

int rtlsdr_close(rtlsdr_dev_t *dev) { free(dev); return 0; }
int rtlsdr_set_center_freq(rtlsdr_dev_t *dev, uint32_t freq) { dev->center_hz = freq; return 0; }
int rtlsdr_set_freq_correction(rtlsdr_dev_t *dev, int ppm) { dev->ppm = ppm; return 0; }
int rtlsdr_set_tuner_gain_mode(rtlsdr_dev_t *dev, int manual) { dev->manual_gain = manual; return 0; }
int rtlsdr_set_tuner_gain(rtlsdr_dev_t *dev, int gain) { dev->gain = gain; return 0; }
int rtlsdr_set_sample_rate(rtlsdr_dev_t *dev, uint32_t rate) { dev->rate = rate; return 0; }
int rtlsdr_set_agc_mode(rtlsdr_dev_t *dev, int on) { dev->agc = on; return 0; }
int rtlsdr_set_direct_sampling(rtlsdr_dev_t *dev, int on) { dev->direct = on; return 0; }
int rtlsdr_reset_buffer(rtlsdr_dev_t *dev) { (void)dev; return 0; }
int rtlsdr_set_bias_tee(rtlsdr_dev_t *dev, int on) { dev->bias_tee = on; return 0; }

int rtlsdr_get_tuner_gains(rtlsdr_dev_t *dev, int *gains)
{
    (void)dev;
    if (gains) for (int i = 0; i < GAIN_COUNT; i++) gains[i] = gain_at(i);
    return GAIN_COUNT;
}

/* Roughly Gaussian noise with the given rms: the sum of four uniform values. */
static double noise(rtlsdr_dev_t *d, double rms)
{
    double sum = 0;
    for (int i = 0; i < 4; i++) {
        uint32_t x = d->noise_state;
        x ^= x << 13; x ^= x >> 17; x ^= x << 5;
        d->noise_state = x;
        sum += x / 4294967296.0 - 0.5;
    }
    return sum * sqrt(3.0) * rms;
}

static unsigned char to_byte(double v)
{
    double b = floor(128.0 + 127.5 * v);
    return b < 0 ? 0 : b > 255 ? 255 : (unsigned char)b;
}

static void synthesise(rtlsdr_dev_t *d, unsigned char *buf, int len)
{
    double rate = d->rate;
    /* The PPM correction moves the frequency the tuner really sits on. */
    double center = d->center_hz * (1.0 + d->ppm * 1e-6);
    int direct = d->direct != 0;
    /* Direct sampling above 14.4 MHz (half the 28.8 MHz ADC clock) folds the band: mirrored. */
    double sign = direct && d->center_hz > 14400000 ? -1.0 : 1.0;
    int gain = d->manual_gain ? d->gain : gain_at(GAIN_COUNT / 2);
    double scale = direct ? 1.0 : pow(10.0, gain / 200.0);
    double two_pi = 2 * M_PI;
    for (int n = 0; n + 1 < len; n += 2) {
        double i = noise(d, NOISE_RMS), q = noise(d, NOISE_RMS);
        for (int k = 0; k < d->signal_count; k++) {
            struct signal *s = &d->signals[k];
            double offset = sign * (s->hz - center), a = s->amplitude, m = cos(s->tone_phase);
            s->tone_phase = fmod(s->tone_phase + two_pi * s->tone / rate, two_pi);
            if (s->mod == MOD_AM) a *= 1 + 0.5 * m;
            else if (s->mod == MOD_FM) offset += sign * 5000 * m;
            else if (s->mod == MOD_WFM) offset += sign * 75000 * m;
            if (fabs(offset) > rate / 2) continue;
            i += a * cos(s->phase); q += a * sin(s->phase);
            s->phase = fmod(s->phase + two_pi * offset / rate, two_pi);
        }
        buf[n] = to_byte(i * scale + noise(d, ADC_NOISE_RMS));
        buf[n + 1] = to_byte(q * scale + noise(d, ADC_NOISE_RMS));
    }
}

int rtlsdr_read_sync(rtlsdr_dev_t *dev, void *buf, int len, int *n_read)
{
    synthesise(dev, buf, len);
    if (n_read) *n_read = len;
    return 0;
}

static double now_seconds(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec * 1e-9;
}

int rtlsdr_read_async(rtlsdr_dev_t *dev, rtlsdr_read_async_cb_t cb, void *ctx, uint32_t buf_num, uint32_t buf_len)
{
    (void)buf_num;
    if (buf_len == 0) buf_len = DEFAULT_BUF_LEN;
    unsigned char *buf = malloc(buf_len);
    if (!buf) return -1;
    dev->cancel = 0;
    double start = now_seconds(), sent = 0;
    while (!dev->cancel) {
        synthesise(dev, buf, buf_len);
        /* Paced in real time: a buffer leaves when the dongle would have filled it. */
        sent += buf_len / 2.0 / dev->rate;
        double wait = start + sent - now_seconds();
        if (wait > 0) {
            struct timespec t = { (time_t)wait, (long)((wait - (time_t)wait) * 1e9) };
            nanosleep(&t, NULL);
        }
        if (!dev->cancel) cb(buf, buf_len, ctx);
    }
    free(buf);
    return 0;
}

int rtlsdr_cancel_async(rtlsdr_dev_t *dev) { dev->cancel = 1; return 0; }
