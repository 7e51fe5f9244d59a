/*
 * Stand-in for the tracking devices' native libraries: the DSP2 and ValnoLor track master
 * (torbenia_track_master.dll, valnolor.dll), the Linescan cameras (picosight.dll) and the Ion2
 * camera (mod-NorvoDor.dll, torbenia_cam_master.dll). TortaNex.exe.config maps each of those names
 * to this library. It exports only the functions the core's handlers call, with the signatures and
 * struct layouts its wrappers declare.
 *
 * No device is here: the shot comes from an input file the user writes, named by the environment
 * variable TORTANEX_DEVICE_INPUT (default /tmp/tortanex-device.txt), as key=value lines (see the
 * README). A shot fires when the file's "shot" number is higher than the last one fired in this
 * process, and only while a device is armed. The camera reads its ball status and spin from the same file. The
 * stand-in writes what the core told it (hand, putting, armed) to the same path plus ".state".
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef void (*ball_cb_t)(void);
typedef void (*bounce_cb_t)(int);

typedef struct { int m_cameraSpinCalculationTimedOut; float m_backspin; float m_sidespin; float m_riflespin;
                 int m_clubDataIsValid; float m_clubheadSpeed; float m_clubfaceAngle; float m_clubpathAngle; int m_clubType; } spin_data_t;
typedef struct { float m_ballAngle; float m_ballSpeedMPH; int m_clubType; } putting_data_t;
typedef int (*spin_cb_t)(spin_data_t);
typedef int (*putting_cb_t)(putting_data_t);

typedef struct { double pos_screen_x, pos_screen_y, vel_x, vel_y, vel_z; int backspin; double tee_x, tee_y, screen_x, screen_y; } ball_info_t;
typedef struct { int hookslice; double rebound_x, rebound_y, time_from_tee_to_screen, time_from_screen_to_rebound; } bb_info_t;
typedef struct { int X, Y, Z; } coords_t;
typedef struct { float X, Y, Z; } vector_t;
typedef struct { void *m_spinCallback; } init_params_t;
typedef struct { int shotID; float launchAngleFromTracks; float ballMPHFromTracks; } shot_params_t;
typedef struct { putting_cb_t m_puttingCallback; } putting_params_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_t watcher;
static int watching;
static double last_shot;

static ball_cb_t dsp_ball_cb;
static bounce_cb_t dsp_bounce_cb;
static int dsp_armed;
static ball_info_t shot_ball;
static bb_info_t shot_bounce;

static int linescan_armed, linescan_event;
static double linescan_width;

static spin_cb_t ion2_spin_cb;
static putting_cb_t ion2_putting_cb;
static const char *ion2_hand = "right", *ion2_putting = "off";

static const char *input_path(void)
{
    const char *path = getenv("TORTANEX_DEVICE_INPUT");
    return path && *path ? path : "/tmp/tortanex-device.txt";
}

/* The value of key in text (the input file's lines), or fallback when the key is missing. */
static double lookup(const char *text, const char *key, double fallback)
{
    char name[128];
    double value, result = fallback;
    for (const char *line = text; line && *line; line = strchr(line, '\n') ? strchr(line, '\n') + 1 : NULL)
        if (sscanf(line, " %127[^= \n] = %lf", name, &value) == 2 && strcmp(name, key) == 0)
            result = value;
    return result;
}

/* The whole input file at once, so that one reading sees one version of it. */
static void read_input(char *text, size_t size)
{
    FILE *f = fopen(input_path(), "r");
    size_t n = f ? fread(text, 1, size - 1, f) : 0;
    text[n] = 0;
    if (f)
        fclose(f);
}

static double input(const char *key, double fallback)
{
    char text[8192];
    read_input(text, sizeof text);
    return lookup(text, key, fallback);
}

static void write_state(void)
{
    char path[4096];
    snprintf(path, sizeof path, "%s.state", input_path());
    FILE *f = fopen(path, "w");
    if (!f)
        return;
    fprintf(f, "hand=%s\nputting=%s\ndsp_armed=%d\nlinescan_armed=%d\n", ion2_hand, ion2_putting, dsp_armed, linescan_armed);
    fclose(f);
}

static void read_shot(const char *text)
{
    shot_ball.pos_screen_x = lookup(text, "screen_x", 0);
    shot_ball.pos_screen_y = lookup(text, "screen_y", 0);
    shot_ball.vel_x = lookup(text, "vel_x", 0);
    shot_ball.vel_y = lookup(text, "vel_y", 0);
    shot_ball.vel_z = lookup(text, "vel_z", 0);
    shot_ball.backspin = (int)lookup(text, "backspin", 0);
    shot_ball.tee_x = lookup(text, "tee_x", 0);
    shot_ball.tee_y = lookup(text, "tee_y", 0);
    shot_ball.screen_x = lookup(text, "frame_x", shot_ball.pos_screen_x);
    shot_ball.screen_y = lookup(text, "frame_y", shot_ball.pos_screen_y);
    shot_bounce.hookslice = (int)lookup(text, "hookslice", 0);
    shot_bounce.rebound_x = lookup(text, "rebound_x", 0);
    shot_bounce.rebound_y = lookup(text, "rebound_y", 0);
    shot_bounce.time_from_tee_to_screen = lookup(text, "time_tee_to_screen", 0);
    shot_bounce.time_from_screen_to_rebound = lookup(text, "time_screen_to_rebound", 0);
    linescan_width = lookup(text, "tracking_width", 0);
}

/* Watches the input file while a device is armed and fires each new shot. */
static void *watch(void *unused)
{
    static char text[8192];
    (void)unused;
    while (watching) {
        usleep(50000);
        read_input(text, sizeof text);
        double shot = lookup(text, "shot", 0);
        pthread_mutex_lock(&lock);
        int fire = shot > last_shot && (dsp_armed || linescan_armed || (ion2_putting_cb && strcmp(ion2_putting, "off") != 0));
        if (fire) {
            last_shot = shot;
            read_shot(text);
        }
        int dsp = fire && dsp_armed;
        ball_cb_t ball = dsp_ball_cb;
        bounce_cb_t bounce = dsp_bounce_cb;
        putting_cb_t putt = strcmp(ion2_putting, "off") != 0 ? ion2_putting_cb : NULL;
        if (fire && linescan_armed)
            linescan_event = 1;
        pthread_mutex_unlock(&lock);

        if (dsp && ball && bounce) {
            ball();
            usleep(100000);
            bounce(0);
        }
        if (fire && putt) {
            putting_data_t p = { (float)lookup(text, "putt_direction", 0), (float)lookup(text, "putt_speed", 0), 3 };
            putt(p);
        }
    }
    return NULL;
}

static void start_watching(void)
{
    pthread_mutex_lock(&lock);
    if (!watching) {
        watching = 1;
        pthread_create(&watcher, NULL, watch, NULL);
    }
    pthread_mutex_unlock(&lock);
}

static void stop_watching_if_idle(void)
{
    pthread_mutex_lock(&lock);
    int stop = watching && !dsp_armed && !linescan_armed && !ion2_spin_cb;
    if (stop)
        watching = 0;
    pthread_mutex_unlock(&lock);
    if (stop)
        pthread_join(watcher, NULL);
}

/* DSP2 and ValnoLor */

int torbenia_init(void)
{
    start_watching();
    return 1;
}

void torbenia_close(void)
{
    dsp_armed = 0;
    write_state();
    stop_watching_if_idle();
}

const char *torbenia_get_last_error(void) { return "no error"; }

void torbenia_get_logs(void) {}

int torbenia_look_for_ball_wcb(void *ball_cb, void *bounce_cb)
{
    pthread_mutex_lock(&lock);
    dsp_ball_cb = (ball_cb_t)ball_cb;
    dsp_bounce_cb = (bounce_cb_t)bounce_cb;
    dsp_armed = 1;
    pthread_mutex_unlock(&lock);
    write_state();
    return 1;
}

void torbenia_stop_looking(void)
{
    dsp_armed = 0;
    write_state();
}

int torbenia_get_ball_info(ball_info_t *info)
{
    pthread_mutex_lock(&lock);
    *info = shot_ball;
    pthread_mutex_unlock(&lock);
    return 1;
}

int torbenia_get_bounce_back_info(bb_info_t *info)
{
    pthread_mutex_lock(&lock);
    *info = shot_bounce;
    pthread_mutex_unlock(&lock);
    return 1;
}

/* Linescan: velocities in mph, positions in hundredths of an inch, x from the centre line. */

int InitializeCameras(int mode, int sport)
{
    (void)mode; (void)sport;
    start_watching();
    return 1;
}

void StopCameras(void)
{
    linescan_armed = 0;
    write_state();
    stop_watching_if_idle();
}

void ClearBuffer(void) { linescan_event = 0; }

void RestartCameras(void)
{
    linescan_armed = 1;
    write_state();
}

unsigned int CheckForEvent(void)
{
    usleep(1000);
    pthread_mutex_lock(&lock);
    unsigned int event = linescan_event;
    linescan_event = 0;
    pthread_mutex_unlock(&lock);
    return event;
}

vector_t GetVelocityVector(void)
{
    vector_t v = { (float)(shot_ball.vel_x / 17.6), (float)(shot_ball.vel_y / 17.6), (float)(shot_ball.vel_z / 17.6) };
    return v;
}

static coords_t linescan_coords(double x, double y)
{
    coords_t c = { (int)((x - linescan_width / 2) * 100), (int)(y * 100), 0 };
    return c;
}

coords_t GetP1Position(void) { return linescan_coords(shot_ball.tee_x, shot_ball.tee_y); }
coords_t GetP2Position(void) { return linescan_coords(shot_ball.screen_x, shot_ball.screen_y); }
coords_t GetScreenPosition(void) { return linescan_coords(shot_ball.pos_screen_x, shot_ball.pos_screen_y); }
int GetSideSpin(void) { return (int)input("sidespin", 0); }
int GetBackSpin(void) { return shot_ball.backspin; }

/* Ion2 */

static void *answer_shot(void *unused)
{
    (void)unused;
    usleep(50000);
    spin_data_t d = { 0, (float)input("cam_backspin", 0), (float)input("cam_sidespin", 0), 0, 1,
                      (float)input("club_speed", 0), (float)input("face_angle", 0), (float)input("path_angle", 0), (int)input("club_type", 0) };
    pthread_mutex_lock(&lock);
    spin_cb_t cb = ion2_spin_cb;
    pthread_mutex_unlock(&lock);
    if (cb)
        cb(d);
    return NULL;
}

int Initialize(init_params_t p)
{
    pthread_mutex_lock(&lock);
    ion2_spin_cb = (spin_cb_t)p.m_spinCallback;
    pthread_mutex_unlock(&lock);
    start_watching();
    return 0;
}

int Destroy(void)
{
    pthread_mutex_lock(&lock);
    ion2_spin_cb = NULL;
    ion2_putting_cb = NULL;
    ion2_putting = "off";
    pthread_mutex_unlock(&lock);
    write_state();
    stop_watching_if_idle();
    return 0;
}

int ShotDetected(shot_params_t p)
{
    (void)p;
    pthread_t t;
    pthread_create(&t, NULL, answer_shot, NULL);
    pthread_detach(t);
    return 0;
}

int IsBallReady(void)
{
    usleep(10000);
    return (int)input("ball", 0);
}

float GetTargetLineOffset(void) { return (float)input("target_offset", 0); }

const char *GetErrorString(int error) { (void)error; return "no error"; }

static int set_hand(const char *hand, const char *putting)
{
    pthread_mutex_lock(&lock);
    if (hand)
        ion2_hand = hand;
    if (putting)
        ion2_putting = putting;
    pthread_mutex_unlock(&lock);
    write_state();
    return 0;
}

int EnableSpinCamRight(void) { return set_hand("right", NULL); }
int EnableSpinCamLeft(void) { return set_hand("left", NULL); }

int IONPuttingInitialize(putting_params_t p)
{
    pthread_mutex_lock(&lock);
    ion2_putting_cb = p.m_puttingCallback;
    pthread_mutex_unlock(&lock);
    return 0;
}

int EnableIONPuttingCamRight(void) { return set_hand("right", "right"); }
int EnableIONPuttingCamLeft(void) { return set_hand("left", "left"); }
int DisableIONPuttingCam(void) { return set_hand(NULL, "off"); }
