/* Stand-in for the NetEase Cloud Music 3.x player (cloudmusic.exe), a host program that is not
 * rebuilt here. With --remote-debugging-port=N it listens on 127.0.0.1:N and answers
 * GET /json/version and GET /json/list (one page target); without it, it just stays running.
 * Built as a native file named cloudmusic.exe so that a process lookup by name finds it. */
#include <arpa/inet.h>
#include <fcntl.h>
#include <netinet/in.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    int port = 0;
    for (int i = 1; i < argc; i++)
        if (strncmp(argv[i], "--remote-debugging-port=", 24) == 0) port = atoi(argv[i] + 24);

    /* let go of the starter's output pipes, like a GUI program */
    int nul = open("/dev/null", O_RDWR);
    dup2(nul, 0); dup2(nul, 1); dup2(nul, 2);

    if (port <= 0)
        for (;;) pause();

    int srv = socket(AF_INET, SOCK_STREAM, 0);
    int on = 1;
    setsockopt(srv, SOL_SOCKET, SO_REUSEADDR, &on, sizeof on);
    struct sockaddr_in a = { 0 };
    a.sin_family = AF_INET;
    a.sin_port = htons(port);
    a.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (bind(srv, (struct sockaddr *)&a, sizeof a) != 0 || listen(srv, 16) != 0) return 1;

    char req[4096], body[1024], resp[1536];
    for (;;) {
        int c = accept(srv, NULL, NULL);
        if (c < 0) continue;
        ssize_t n = read(c, req, sizeof req - 1);
        req[n > 0 ? n : 0] = 0;
        const char *status = "200 OK";
        if (strncmp(req, "GET /json/version ", 18) == 0)
            snprintf(body, sizeof body, "{\"Browser\":\"Chrome/91.0.4472.164\",\"Protocol-Version\":\"1.3\","
                     "\"webSocketDebuggerUrl\":\"ws://127.0.0.1:%d/devtools/browser/1\"}", port);
        else if (strncmp(req, "GET /json/list ", 15) == 0 || strncmp(req, "GET /json ", 10) == 0)
            snprintf(body, sizeof body, "[{\"id\":\"1\",\"type\":\"page\",\"title\":\"cloudmusic\","
                     "\"url\":\"orpheus://orpheus/pub/app.html\","
                     "\"webSocketDebuggerUrl\":\"ws://127.0.0.1:%d/devtools/page/1\"}]", port);
        else { status = "404 Not Found"; body[0] = 0; }
        int len = snprintf(resp, sizeof resp, "HTTP/1.1 %s\r\nContent-Type: application/json\r\n"
                           "Content-Length: %zu\r\nConnection: close\r\n\r\n%s", status, strlen(body), body);
        write(c, resp, len);
        close(c);
    }
}
