/* Stand-in for the camera's bioCCDDLL.dll (no device on these machines): the guide port. */
#include <stdio.h>
#include <stdint.h>

void setBioCCDGuider_INT(const char *devname, uint8_t guideCommand, uint16_t guidePulse)
{
    fprintf(stderr, "guider %s: code %d for %d ms\n", devname ? devname : "(none)", guideCommand,
            guidePulse);
}
