/*
 * Stand-in for the Flutter engine (flutter_windows.dll) and the four user32 calls that
 * src/FlutterNative.cs imports, so that the host runs where neither exists. It draws nothing.
 * It plays the Flutter UI's part on the "fenvara/native" channel: every line read from stdin is
 * one method call, e.g. {"method":"bootstrap"}, handed to the registered callback; the reply to
 * the call on line N is printed on stdout as "N <reply>".
 */
#include <pthread.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef void (*MessageCallback)(void *messenger, const void *message, void *user_data);

/* Mirrors FlutterNative.Message. */
typedef struct {
    size_t struct_size;
    const char *channel;
    const uint8_t *message;
    size_t message_size;
    void *response_handle;
} Message;

static int handle_token;
static void *const HANDLE = &handle_token;
static char channel_name[256];
static MessageCallback callback;
static void *callback_messenger;
static void *callback_user_data;
static pthread_t reader;
static pthread_mutex_t output = PTHREAD_MUTEX_INITIALIZER;

static void *deliver(void *message) {
    callback(callback_messenger, message, callback_user_data);
    return NULL;
}

static void *read_calls(void *unused) {
    char *line = NULL;
    size_t capacity = 0;
    ssize_t length;
    long number = 0;
    (void)unused;
    while ((length = getline(&line, &capacity, stdin)) >= 0) {
        number++;
        while (length > 0 && (line[length - 1] == '\n' || line[length - 1] == '\r')) length--;
        if (length == 0) continue;
        long *response = malloc(sizeof *response);
        *response = number;
        Message message = {sizeof message, channel_name, (const uint8_t *)line, (size_t)length, response};
        /* Each call is handed over from a thread that ends with it: once the runtime has entered a
           thread, it waits for it at exit, and this one stays blocked on stdin. The host copies
           the payload before returning, so the line buffer can be reused. */
        pthread_t courier;
        pthread_create(&courier, NULL, deliver, &message);
        pthread_join(courier, NULL);
    }
    free(line);
    return NULL;
}

void *FlutterDesktopEngineCreate(const void *properties) { (void)properties; return HANDLE; }
void *FlutterDesktopEngineGetMessenger(void *engine) { (void)engine; return HANDLE; }
void *FlutterDesktopViewControllerCreate(int width, int height, void *engine) { (void)width; (void)height; (void)engine; return HANDLE; }
void *FlutterDesktopViewControllerGetView(void *controller) { (void)controller; return HANDLE; }
void *FlutterDesktopViewGetHWND(void *view) { (void)view; return HANDLE; }
void FlutterDesktopViewControllerDestroy(void *controller) { (void)controller; }
void FlutterDesktopViewControllerForceRedraw(void *controller) { (void)controller; }

bool FlutterDesktopViewControllerHandleTopLevelWindowProc(void *controller, void *hwnd, unsigned message,
                                                          uintptr_t wparam, intptr_t lparam, intptr_t *result) {
    (void)controller; (void)hwnd; (void)message; (void)wparam; (void)lparam;
    *result = 0;
    return false;
}

void FlutterDesktopMessengerSetCallback(void *messenger, const char *channel, MessageCallback handler, void *user_data) {
    snprintf(channel_name, sizeof channel_name, "%s", channel);
    callback_messenger = messenger;
    callback_user_data = user_data;
    bool first = callback == NULL;
    callback = handler;
    /* Calls start flowing once the first callback is registered. */
    if (first && handler != NULL) pthread_create(&reader, NULL, read_calls, NULL);
}

void FlutterDesktopMessengerSendResponse(void *messenger, void *response, const uint8_t *data, size_t length) {
    (void)messenger;
    pthread_mutex_lock(&output);
    printf("%ld %.*s\n", *(long *)response, (int)length, (const char *)data);
    fflush(stdout);
    pthread_mutex_unlock(&output);
    free(response);
}

void *SetParent(void *child, void *parent) { (void)child; (void)parent; return HANDLE; }
/* Win32 BOOL is a four-byte int. */
int MoveWindow(void *window, int x, int y, int width, int height, int repaint) {
    (void)window; (void)x; (void)y; (void)width; (void)height; (void)repaint;
    return 1;
}
void *SetFocus(void *window) { (void)window; return HANDLE; }
int ShowWindow(void *window, int command) { (void)window; (void)command; return 1; }
