/*
 * Stand-in for the native gif_load plug-in: decodes the first frame of a GIF
 * (stb_image also takes JPEG, PNG, BMP, ...) held in memory into a malloc'ed
 * RGBA buffer, width * height * 4 bytes, rows top first as the decoder
 * produces them (the C# caller flips the texture with a negative UV scale,
 * as it does for libwebp frames). Uses stb_image.h from Debian's libstb-dev.
 *
 * Called from src/Diorama/WebPAnimator.cs (LoadAndShowThumb).
 */
#include <stddef.h>
#include <stdint.h>
#include <limits.h>

#define STB_IMAGE_IMPLEMENTATION
#define STB_IMAGE_STATIC
#define STBI_NO_STDIO
#define STBI_NO_HDR
#define STBI_NO_LINEAR
#include <stb/stb_image.h>

#define EXPORT __attribute__((visibility("default")))

/* Returns the RGBA pixels of the first frame, or NULL when the data cannot be
 * decoded; width and height are 0 then. The buffer goes back through free_gif. */
EXPORT uint8_t *load_gif_from_memory(const uint8_t *gif_data, int64_t gif_data_size,
	int *width, int *height)
{
	int w = 0, h = 0, comp = 0;
	uint8_t *pixels = NULL;

	if (width)
		*width = 0;
	if (height)
		*height = 0;
	if (!gif_data || gif_data_size <= 0 || gif_data_size > INT_MAX)
		return NULL;

	pixels = stbi_load_from_memory(gif_data, (int)gif_data_size, &w, &h, &comp, 4);
	if (!pixels)
		return NULL;
	if (w <= 0 || h <= 0) {
		stbi_image_free(pixels);
		return NULL;
	}
	if (width)
		*width = w;
	if (height)
		*height = h;
	return pixels;
}

EXPORT void free_gif(uint8_t *pixel_data)
{
	if (pixel_data)
		stbi_image_free(pixel_data);
}
