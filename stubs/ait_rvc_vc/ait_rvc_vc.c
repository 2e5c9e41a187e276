/* Stand-in for the native voice-changer library ait_rvc_vc (RVC/ONNX conversion with its own audio output): a plain
 * library that keeps the state the app sets and reads back. It converts nothing and plays nothing: a model loads when
 * its folder holds model.onnx (at least 1024 bytes) and the base-models folder holds the two RVC base models; audio
 * output opens the default device or one of the devices named, separated by ';', in STANDIN_AUDIO_OUTPUT_DEVICES. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct
{
    char base_dir[4096];
    char error[2048];
    int loaded, enabled, output_running, monitor;
    float pitch, formant, auto_pitch, gate_db, gain;
    int vq_neighbors;
} ctx_t;

static int set_error(ctx_t *c, const char *message, const char *detail)
{
    snprintf(c->error, sizeof c->error, "%s%s", message, detail);
    return -1;
}

static long long file_size(const char *dir, const char *name)
{
    char path[8192];
    struct stat st;
    snprintf(path, sizeof path, "%s/%s", dir, name);
    return stat(path, &st) == 0 && S_ISREG(st.st_mode) ? (long long)st.st_size : -1;
}

/* Device i of STANDIN_AUDIO_OUTPUT_DEVICES into out (id and name are the same); 0 when there is one. */
static int device_at(int index, char *out, int capacity)
{
    const char *list = getenv("STANDIN_AUDIO_OUTPUT_DEVICES");
    int i = 0;
    while (list && *list)
    {
        const char *end = strchr(list, ';');
        int length = end ? (int)(end - list) : (int)strlen(list);
        if (length > 0 && i++ == index)
        {
            if (out && capacity > 0) snprintf(out, (size_t)capacity, "%.*s", length, list);
            return 0;
        }
        list = end ? end + 1 : NULL;
    }
    return -1;
}

void *ait_vc_create(void)
{
    ctx_t *c = calloc(1, sizeof(ctx_t));
    if (c) { c->auto_pitch = 1.0f; c->gain = 1.0f; c->gate_db = -54.0f; c->vq_neighbors = 8; }
    return c;
}

void ait_vc_destroy(ctx_t *c) { free(c); }

void ait_vc_set_base_models_dir(ctx_t *c, const char *dir) { snprintf(c->base_dir, sizeof c->base_dir, "%s", dir ? dir : ""); }

int ait_vc_load_model(ctx_t *c, const char *model_dir, int speaker_id)
{
    c->loaded = 0;
    if (speaker_id != 0) return set_error(c, "speaker not found: ", model_dir);
    if (file_size(model_dir, "model.onnx") < 1024) return set_error(c, "model.onnx not found in ", model_dir);
    if (file_size(c->base_dir, "rvc_contentvec_768_v1.onnx") < 0 || file_size(c->base_dir, "rvc_rmvpe_e2e_v1.onnx") < 0)
        return set_error(c, "RVC base models not found in ", c->base_dir);
    c->loaded = 1;
    c->error[0] = 0;
    return 0;
}

void ait_vc_reset_state(ctx_t *c) { (void)c; }
int ait_vc_get_speaker_count(ctx_t *c) { return c->loaded ? 1 : 0; }
float ait_vc_get_model_average_pitch(ctx_t *c) { (void)c; return 0.0f; }
float ait_vc_get_detected_input_pitch(ctx_t *c) { (void)c; return 0.0f; }
void ait_vc_set_enabled(ctx_t *c, int enabled) { c->enabled = enabled; }
void ait_vc_set_pitch_shift(ctx_t *c, float semitones) { c->pitch = semitones; }
void ait_vc_set_formant_shift(ctx_t *c, float semitones) { c->formant = semitones; }
void ait_vc_set_auto_pitch_strength(ctx_t *c, float strength) { c->auto_pitch = strength; }
void ait_vc_set_vq_neighbors(ctx_t *c, int neighbors) { c->vq_neighbors = neighbors; }
void ait_vc_set_noise_gate_db(ctx_t *c, float db) { c->gate_db = db; }
void ait_vc_set_output_gain(ctx_t *c, float gain) { c->gain = gain; }

int ait_vc_start_audio_output(ctx_t *c, const char *device_id, int monitor)
{
    c->output_running = 0;
    if (!c->loaded) return set_error(c, "no model loaded", "");
    if (device_id && *device_id)
    {
        char name[512];
        int i = 0, found = 0;
        while (!found && device_at(i++, name, sizeof name) == 0) found = strcmp(name, device_id) == 0;
        if (!found) return set_error(c, "output device not found: ", device_id);
    }
    c->output_running = 1;
    c->monitor = monitor;
    c->error[0] = 0;
    return 0;
}

int ait_vc_set_monitor_enabled(ctx_t *c, int monitor) { c->monitor = monitor; return 0; }
void ait_vc_stop_audio_output(ctx_t *c) { c->output_running = 0; }

int ait_vc_push_input_16k(ctx_t *c, const float *pcm16k, int count)
{
    (void)pcm16k;
    return c->loaded && c->enabled && c->output_running && count > 0 ? count : 0;
}

float ait_vc_get_last_rtf(ctx_t *c) { (void)c; return 0.0f; }
const char *ait_vc_get_last_error(ctx_t *c) { return c->error; }

int ait_vc_get_output_device_count(void)
{
    int n = 0;
    while (device_at(n, NULL, 0) == 0) n++;
    return n;
}

int ait_vc_get_output_device(int index, char *id, int id_capacity, char *name, int name_capacity)
{
    return device_at(index, id, id_capacity) == 0 && device_at(index, name, name_capacity) == 0 ? 0 : -1;
}
