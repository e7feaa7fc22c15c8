/*
 * For the PDF test, built as a program named chrome: a window titled "paper.pdf" whose selection
 * UI Automation cannot read, as a PDF in a browser. It owns CLIPBOARD with the text argv[1].
 * Mono's SendKeys cannot reach it, so it answers the app's Ctrl+C itself: 150 ms after the app has
 * read the clipboard, it copies argv[2] as text, or an image alone when argv[2] is empty.
 */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <string.h>
#include <sys/select.h>

int main(int argc, char **argv)
{
    Display *d = XOpenDisplay(NULL);
    if (!d || argc < 3) return 2;
    Window w = XCreateSimpleWindow(d, DefaultRootWindow(d), 300, 300, 300, 100, 0, 0, 0xffffff);
    XStoreName(d, w, "paper.pdf");
    XMapWindow(d, w);
    Atom clipboard = XInternAtom(d, "CLIPBOARD", False), targets = XInternAtom(d, "TARGETS", False),
         utf8 = XInternAtom(d, "UTF8_STRING", False), png = XInternAtom(d, "image/png", False);
    const char *text = argv[1];
    int read = 0, copied = 0;
    XSetSelectionOwner(d, clipboard, w, CurrentTime);
    XFlush(d);
    for (;;) {
        fd_set in;
        struct timeval wait = { 0, 150000 };
        FD_ZERO(&in);
        FD_SET(ConnectionNumber(d), &in);
        if (!XPending(d) && select(ConnectionNumber(d) + 1, &in, NULL, NULL, read && !copied ? &wait : NULL) == 0) {
            copied = 1;
            text = argv[2];
            XSetSelectionOwner(d, clipboard, w, CurrentTime);
            XFlush(d);
            continue;
        }
        XEvent e;
        XNextEvent(d, &e);
        if (e.type != SelectionRequest) continue;
        XSelectionRequestEvent *r = &e.xselectionrequest;
        XSelectionEvent reply = { SelectionNotify, 0, True, d, r->requestor, r->selection, r->target, None, r->time };
        Atom offered[] = { targets, *text ? utf8 : png, XA_STRING };
        if (r->target == targets) {
            XChangeProperty(d, r->requestor, r->property, XA_ATOM, 32, PropModeReplace, (unsigned char *)offered, *text ? 3 : 2);
            reply.property = r->property;
        } else if (*text && (r->target == utf8 || r->target == XA_STRING)) {
            XChangeProperty(d, r->requestor, r->property, r->target, 8, PropModeReplace, (const unsigned char *)text, strlen(text));
            reply.property = r->property;
        } else if (!*text && r->target == png) {
            XChangeProperty(d, r->requestor, r->property, png, 8, PropModeReplace, (const unsigned char *)"\x89PNG", 4);
            reply.property = r->property;
        }
        XSendEvent(d, r->requestor, False, 0, (XEvent *)&reply);
        XFlush(d);
        if (r->selection == clipboard) read = 1;
    }
}
