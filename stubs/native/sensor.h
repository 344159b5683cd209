/* Stand-in for the VALVORIX camera (no device on these machines): the simulated sensor shared by
 * libQHYCAM.so and libMELRODOR12DLL.so. Each pixel's value comes from its sensor position,
 * value = 2 * column + 8 * row, so that an image tells which area of the sensor it came from;
 * the factors are even, so averaging any block of pixels gives a whole number. */
#include <stdint.h>

#define SENSOR_W 3328
#define SENSOR_H 4680
#define FOCUS_ROWS 4      /* sensor rows in one line of the focus readout (VBIN 99) */

/* Mean of the w x h block of sensor pixels at column c, row r; 0 past the sensor's edge. */
static uint16_t sensor_block(int c, int r, int w, int h)
{
    long sum = 0;
    for (int y = r; y < r + h; y++)
        for (int x = c; x < c + w; x++)
        {
            if (x >= SENSOR_W || y >= SENSOR_H) return 0;
            sum += 2 * x + 8 * y;
        }
    return (uint16_t)(sum / (w * h));
}
