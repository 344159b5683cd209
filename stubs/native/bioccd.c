/* Stand-in for the camera's bioCCDDLL.dll (no device on these machines): the guide port. Only
 * the camera named VALVORIX-0 is attached, so a command for any other name reaches no port. */
#include <stdio.h>
#include <stdint.h>
#include <string.h>

static uint8_t lastCommand = 0;

void setBioCCDGuider_INT(const char *devname, uint8_t guideCommand, uint16_t guidePulse)
{
    fprintf(stderr, "guider %s: code %d for %d ms\n", devname ? devname : "(none)", guideCommand,
            guidePulse);
    if (devname != NULL && strcmp(devname, "VALVORIX-0") == 0)
        lastCommand = guideCommand;
}

/* The last command the attached camera's guide port received, 0 if none: what a guide cable's
 * far end, the mount, would see. */
uint8_t guiderLastCommand(void)
{
    return lastCommand;
}
