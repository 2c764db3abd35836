/* Stand-in for anImageLib (anImageLib64.dll / anImageLib32.dll), on libtiff: the four calls that
 * CollectDocPages makes through anImageLibSDTFS.API to copy the pages of TIFF files into one file.
 *   ani_image_page_count_file(file)      the number of pages, or a negative error code;
 *   ani_image_load_file(file, page, &dib) loads page (from 0) into a new image for dib;
 *   ani_image_save_file(dib, file, format, append, jlf, jcf)  writes the image as one page, format
 *       "TIFG4" only (TIFF, CCITT G4), added after the file's pages when append is not 0, else
 *       replacing the file; jlf and jcf (JPEG settings) are ignored;
 *   ani_image_dib_free(dib)              frees the image.
 * Load, save and free return 0 on success, else a negative error code (ERR below). An image (IMAGE)
 * is black and white, 1 bit a pixel, 1 = black, rows top down; a page in colour or grey turns black
 * where darker than half brightness. */
#include <stdlib.h>
#include <strings.h>
#include <tiffio.h>

enum ERR { ERR_OPEN = -1, ERR_PAGE = -2, ERR_MEMORY = -3, ERR_FORMAT = -4, ERR_WRITE = -5 };

typedef struct {
  uint32_t width, height;
  float xres, yres; /* 0 when the page has none */
  uint16_t resunit;
  unsigned char bits[]; /* (width + 7) / 8 bytes a row */
} IMAGE;

int ani_image_page_count_file(const char *file) {
  TIFF *tif = TIFFOpen(file, "r");
  if (!tif) return ERR_OPEN;
  int pages = TIFFNumberOfDirectories(tif);
  TIFFClose(tif);
  return pages;
}

int ani_image_load_file(const char *file, int page, IMAGE **dib) {
  TIFF *tif = TIFFOpen(file, "r");
  if (!tif) return ERR_OPEN;
  uint32_t w, h, *rgba = NULL;
  IMAGE *im = NULL;
  int err = ERR_PAGE;
  if (page >= 0 && TIFFSetDirectory(tif, page) && TIFFGetField(tif, TIFFTAG_IMAGEWIDTH, &w)
      && TIFFGetField(tif, TIFFTAG_IMAGELENGTH, &h)) {
    size_t stride = (w + 7) / 8;
    if (!(rgba = malloc((size_t)w * h * 4)) || !(im = calloc(1, sizeof *im + stride * h))) {
      err = ERR_MEMORY;
    } else if (TIFFReadRGBAImageOriented(tif, w, h, rgba, ORIENTATION_TOPLEFT, 0)) {
      im->width = w;
      im->height = h;
      TIFFGetField(tif, TIFFTAG_XRESOLUTION, &im->xres);
      TIFFGetField(tif, TIFFTAG_YRESOLUTION, &im->yres);
      TIFFGetFieldDefaulted(tif, TIFFTAG_RESOLUTIONUNIT, &im->resunit);
      for (uint32_t y = 0; y < h; y++)
        for (uint32_t x = 0; x < w; x++) {
          uint32_t p = rgba[(size_t)y * w + x];
          if (TIFFGetR(p) * 299 + TIFFGetG(p) * 587 + TIFFGetB(p) * 114 < 128000)
            im->bits[y * stride + x / 8] |= 0x80 >> (x % 8);
        }
      *dib = im;
      im = NULL;
      err = 0;
    }
  }
  free(rgba);
  free(im);
  TIFFClose(tif);
  return err;
}

int ani_image_save_file(IMAGE *im, const char *file, const char *format, int append, int jlf, int jcf) {
  (void)jlf, (void)jcf;
  if (!format || strcasecmp(format, "TIFG4")) return ERR_FORMAT;
  TIFF *tif = TIFFOpen(file, append ? "a" : "w");
  if (!tif) return ERR_OPEN;
  TIFFSetField(tif, TIFFTAG_SUBFILETYPE, FILETYPE_PAGE);
  TIFFSetField(tif, TIFFTAG_IMAGEWIDTH, im->width);
  TIFFSetField(tif, TIFFTAG_IMAGELENGTH, im->height);
  TIFFSetField(tif, TIFFTAG_BITSPERSAMPLE, 1);
  TIFFSetField(tif, TIFFTAG_SAMPLESPERPIXEL, 1);
  TIFFSetField(tif, TIFFTAG_COMPRESSION, COMPRESSION_CCITTFAX4);
  TIFFSetField(tif, TIFFTAG_PHOTOMETRIC, PHOTOMETRIC_MINISWHITE);
  TIFFSetField(tif, TIFFTAG_FILLORDER, FILLORDER_MSB2LSB);
  TIFFSetField(tif, TIFFTAG_PLANARCONFIG, PLANARCONFIG_CONTIG);
  TIFFSetField(tif, TIFFTAG_ROWSPERSTRIP, im->height);
  if (im->xres > 0 && im->yres > 0) {
    TIFFSetField(tif, TIFFTAG_XRESOLUTION, im->xres);
    TIFFSetField(tif, TIFFTAG_YRESOLUTION, im->yres);
    TIFFSetField(tif, TIFFTAG_RESOLUTIONUNIT, im->resunit);
  }
  size_t stride = (im->width + 7) / 8;
  int err = 0;
  for (uint32_t y = 0; y < im->height && !err; y++)
    if (TIFFWriteScanline(tif, im->bits + y * stride, y, 0) < 0) err = ERR_WRITE;
  if (!err && !TIFFWriteDirectory(tif)) err = ERR_WRITE;
  TIFFClose(tif);
  return err;
}

int ani_image_dib_free(IMAGE *im) {
  free(im);
  return 0;
}
