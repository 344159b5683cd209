/* Stand-in for the camera's MELRODOR12DLL.dll (no device on these machines): turns the read-out
 * of libQHYCAM.so into image lines, in place. The buffer holds at most SENSOR_H read-out lines. */
#include <string.h>
#include "sensor.h"

/* Drops the PixShift leading pixels and bins each 3328-pixel line horizontally by hbin. */
static void convert(uint8_t *ImgData, uint32_t PixShift, int hbin)
{
    uint16_t *in = (uint16_t *)ImgData + PixShift, *out = (uint16_t *)ImgData;
    for (long i = 0; i < (long)SENSOR_H * SENSOR_W / hbin; i++)
    {
        long sum = 0;
        for (int k = 0; k < hbin; k++) sum += in[i * hbin + k];
        out[i] = (uint16_t)(sum / hbin);
    }
}

void ConvertMELRODOR12DataBIN11(uint8_t *ImgData, uint32_t PixShift) { convert(ImgData, PixShift, 1); }
void ConvertMELRODOR12DataBIN22(uint8_t *ImgData, uint32_t PixShift) { convert(ImgData, PixShift, 2); }
void ConvertMELRODOR12DataBIN44(uint8_t *ImgData, uint32_t PixShift) { convert(ImgData, PixShift, 4); }

/* A focus line holds its two 1664-pixel lines one after the other, so dropping the leading
 * pixels leaves the bin-2 frame. */
void ConvertMELRODOR12DataFocus(uint8_t *ImgData, uint32_t PixShift) { convert(ImgData, PixShift, 1); }

/* Doubles the bin-2 frame of y lines (1664 pixels each) into 2y lines of 3328, from the end so
 * that nothing is overwritten before it is read. x, the subframe's width, is not needed. */
void ZoomOut2X(uint8_t *ImgData, int x, int y)
{
    uint16_t *d = (uint16_t *)ImgData;
    const int w = SENSOR_W / 2;
    for (long r = 2L * y - 1; r >= 0; r--)
        for (long c = 2L * w - 1; c >= 0; c--)
            d[r * 2 * w + c] = d[(r / 2) * w + c / 2];
}

/* Halves the bin-2 frame of y lines (1664 pixels each) into y/2 lines of 832, each pixel the mean
 * of a 2 x 2 block. */
void ZoomIn2X(uint8_t *ImgData, int x, int y)
{
    uint16_t *d = (uint16_t *)ImgData;
    const int w = SENSOR_W / 2;
    for (long r = 0; r < y / 2; r++)
        for (long c = 0; c < w / 2; c++)
            d[r * (w / 2) + c] = (uint16_t)((d[2 * r * w + 2 * c] + d[2 * r * w + 2 * c + 1] +
                                             d[(2 * r + 1) * w + 2 * c] + d[(2 * r + 1) * w + 2 * c + 1]) / 4);
}
