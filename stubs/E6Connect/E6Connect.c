/*
 * Stand-in for the E6 Connect game, built as a native program named E6Connect so that the core's
 * ManagedGames finds its process by that name. It accepts the core's connection on 127.0.0.1
 * (port from the command line, default 2483), prints each message it receives, keeps the last
 * ball data, and answers each "SendShot" with a "ShotCompleteMessage" whose figures it computes
 * from that ball data (a flight without drag). Messages are UTF-8 JSON, each closed by a zero byte.
 *
 * Usage: E6Connect [PORT]
 */
#include <arpa/inet.h>
#include <math.h>
#include <netinet/in.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

static double ball_speed, launch_angle, launch_direction;

/* The number after "key": in json, or 0. */
static double field(const char *json, const char *key)
{
    char pattern[64];
    snprintf(pattern, sizeof pattern, "\"%s\":", key);
    const char *at = strstr(json, pattern);
    return at ? atof(at + strlen(pattern)) : 0;
}

static void shot_complete(int fd)
{
    const double g = 32.174, fps = ball_speed * 5280.0 / 3600.0;
    const double up = fps * sin(launch_angle * M_PI / 180), forward = fps * cos(launch_angle * M_PI / 180);
    const double air_time = 2 * up / g, carry = forward * air_time / 3, side = carry * tan(launch_direction * M_PI / 180);
    char reply[512];
    int n = snprintf(reply, sizeof reply,
        "{\"Type\":\"ShotCompleteMessage\",\"CarryDistance\":%.2f,\"TotalDistance\":%.2f,\"SideCarry\":%.2f,\"SideTotal\":%.2f,"
        "\"Apex\":%.2f,\"AirTime\":%.2f,\"Curve\":0,\"DistanceToPin\":0,\"BallInHole\":false,\"BallLocation\":2}",
        carry, carry * 1.1, side, side * 1.1, up * up / (2 * g) / 3, air_time);
    printf("sent: %s\n", reply);
    fflush(stdout);
    write(fd, reply, n + 1);
}

static void handle(int fd, const char *message)
{
    printf("received: %s\n", message);
    fflush(stdout);
    if (strstr(message, "\"Type\":\"SetBallData\"")) {
        ball_speed = field(message, "BallSpeed");
        launch_angle = field(message, "LaunchAngle");
        launch_direction = field(message, "LaunchDirection");
    } else if (strstr(message, "\"Type\":\"SendShot\"")) {
        shot_complete(fd);
    }
}

int main(int argc, char **argv)
{
    int port = argc > 1 ? atoi(argv[1]) : 2483, one = 1;
    int server = socket(AF_INET, SOCK_STREAM, 0);
    struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons(port), .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    setsockopt(server, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    if (bind(server, (struct sockaddr *)&addr, sizeof addr) < 0 || listen(server, 1) < 0) {
        perror("E6Connect");
        return 1;
    }
    printf("E6Connect stand-in listening on 127.0.0.1:%d\n", port);
    fflush(stdout);

    for (;;) {
        int fd = accept(server, NULL, NULL);
        if (fd < 0)
            continue;
        printf("core connected\n");
        fflush(stdout);
        static char message[65536];
        size_t length = 0;
        char c;
        while (read(fd, &c, 1) == 1) {
            if (c != 0 && length < sizeof message - 1) {
                message[length++] = c;
                continue;
            }
            message[length] = 0;
            handle(fd, message);
            length = 0;
        }
        close(fd);
        printf("core disconnected\n");
        fflush(stdout);
    }
}
