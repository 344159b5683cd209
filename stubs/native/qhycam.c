/* Stand-in for the camera's QHYCAM.dll (no device on these machines): opens a simulated camera,
 * keeps the register block of an exposure, times the exposure and reads out the simulated sensor
 * of sensor.h as that block asks; a small simulated cooler answers TempControl. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include "sensor.h"

/* Camera.CCDREG, field for field, as the driver passes it by value. */
typedef struct
{
    const char *devname;
    uint8_t Gain, Offset;
    uint32_t Exptime;
    uint8_t HBIN, VBIN;
    uint16_t LineSize, VerticalSize, SKIP_TOP, SKIP_BOTTOM, LiveVideo_BeginLine, AnitInterlace;
    uint8_t MultiFieldBIN, AMPVOLTAGE, DownloadSpeed, TgateMode, ShortExposure, VSUB, CLAMP,
        TransferBIT, TopSkipNull;
    uint16_t TopSkipPix;
    uint8_t MechanicalShutterMode, DownloadCloseTEC, SDRAM_MAXSIZE;
    uint16_t ClockADJ;
    uint8_t Trig, MotorHeating, WindowHeater, ADCSEL;
} CCDREG;

static int opened = 0;
static CCDREG reg;
static struct timespec start;
static volatile int stopped = 0;
static double ccdTemp = 25.0;   /* the sensor starts at ambient */

static double ms_since(struct timespec t)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (now.tv_sec - t.tv_sec) * 1000.0 + (now.tv_nsec - t.tv_nsec) / 1e6;
}

uint8_t openCamera(const char *devname)
{
    opened = getenv("VALVORIX_NO_CAMERA") == NULL;
    return (uint8_t)opened;
}

uint8_t closeCamera(const char *devname)
{
    opened = 0;
    return 1;
}

void getCameraCode(const char *devname, uint8_t *buffer)
{
    buffer[0] = 0x21;
    buffer[1] = 0;
    buffer[2] = 4;
}

void sendRegisterNORRETIAOld(CCDREG r, uint32_t P_Size, uint32_t *Total_P, uint32_t *PatchNumber)
{
    reg = r;
    reg.devname = NULL;
    unsigned long bytes = (reg.TopSkipPix + (unsigned long)reg.VerticalSize * reg.LineSize) * 2;
    *Total_P = (uint32_t)((bytes + P_Size - 1) / P_Size);
    fprintf(stderr, "camera: gain %d offset %d exposure %u ms VBIN %d SKIP_TOP %d VerticalSize %d DownloadSpeed %d CLAMP %d\n",
            reg.Gain, reg.Offset, reg.Exptime, reg.VBIN, reg.SKIP_TOP, reg.VerticalSize,
            reg.DownloadSpeed, reg.CLAMP);
}

void beginVideo(const char *devname)
{
    stopped = 0;
    clock_gettime(CLOCK_MONOTONIC, &start);
}

void sendForceStop(const char *devname)
{
    stopped = 1;
}

void sendAbortCapture(const char *devname)
{
    stopped = 1;
}

/* Pixel p of the read-out: TopSkipPix leading pixels (0), then VerticalSize lines of LineSize.
 * A line covers VBIN sensor rows; a focus line (VBIN 99) covers 4 rows as two 1664-pixel halves,
 * each 2 rows by 2 columns per pixel. */
static uint16_t readout_pixel(unsigned long p)
{
    if (p < reg.TopSkipPix) return 0;
    p -= reg.TopSkipPix;
    unsigned long line = p / reg.LineSize, col = p % reg.LineSize;
    if (line >= reg.VerticalSize) return 0;
    if (reg.VBIN == 99)
    {
        int row = (int)(reg.SKIP_TOP + line) * FOCUS_ROWS + (int)(col / (SENSOR_W / 2)) * 2;
        return sensor_block((int)(col % (SENSOR_W / 2)) * 2, row, 2, 2);
    }
    return sensor_block((int)col, (int)(reg.SKIP_TOP + line) * reg.VBIN, 1, reg.VBIN);
}

uint8_t readUSB2B(const char *devname, uint32_t P_size, uint32_t Total_P, uint8_t *ImgData,
                  uint32_t *Posi)
{
    while (!stopped && ms_since(start) < reg.Exptime)
        usleep(5000);
    unsigned long b = 0;
    for (uint32_t k = 0; k < Total_P; k++)
    {
        for (uint32_t i = 0; i < P_size; i += 2, b += 2)
        {
            uint16_t v = readout_pixel(b / 2);
            ImgData[b] = v & 0xFF;
            ImgData[b + 1] = v >> 8;
        }
        *Posi = k + 1;
    }
    return 1;
}

/* The cooler's PWM grows with how far the sensor is above the target; the sensor moves halfway
 * toward ambient (25 C) less up to 40 C that full PWM pulls. */
void TempControl(const char *devname, double targetTemp, uint8_t maxPWM, double *currentTemp,
                 uint8_t *currentPWM)
{
    double pwm = (ccdTemp - targetTemp) * 20.0;
    if (pwm < 0) pwm = 0;
    if (pwm > maxPWM) pwm = maxPWM;
    ccdTemp += (25.0 - pwm / 255.0 * 40.0 - ccdTemp) / 2.0;
    *currentPWM = (uint8_t)pwm;
    *currentTemp = ccdTemp;
}
