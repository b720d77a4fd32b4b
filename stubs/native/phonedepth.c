/*
 * Stand-in for the native phonedepth plug-in: takes a phone's portrait-mode
 * JPEG, finds the depth map embedded in its XMP (GDepth:Data, base64, with
 * GDepth:Mime; attribute or element form; the standard XMP packet plus Adobe's
 * extended XMP, which spreads a second packet over several APP1 segments),
 * copies the photo to dest_color and writes the depth map: a JPEG depth map
 * as it is to dest_depth_jpg (returns 0, Depth_Was_JPEG), any other format
 * (e.g. PNG) decoded with stb_image to 8-bit grey and written as a binary PGM
 * to dest_depth_pgm (returns 1, Depth_Was_PGM). An unreadable file, or one
 * with no depth map, returns -1 (Failed). NULL destination paths are skipped;
 * nothing is ever written to dest_extra_pgm / dest_extra_jpg (the caller
 * passes NULL).
 *
 * Called from src/Diorama/RGBDImages.cs (RGBDImages.phonedepth.extractDepth).
 */
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <limits.h>

#define STB_IMAGE_IMPLEMENTATION
#define STB_IMAGE_STATIC
#define STBI_NO_STDIO
#define STBI_NO_HDR
#define STBI_NO_LINEAR
#include <stb/stb_image.h>

#define EXPORT __attribute__((visibility("default")))

enum {
	RESULT_FAILED = -1,
	RESULT_DEPTH_WAS_JPEG = 0,
	RESULT_DEPTH_WAS_PGM = 1
};

typedef struct {
	uint8_t *data;
	size_t len;
} buffer;

static const char XMP_HEADER[] = "http://ns.adobe.com/xap/1.0/";	/* + NUL */
static const char EXT_HEADER[] = "http://ns.adobe.com/xmp/extension/";	/* + NUL */
#define GUID_LEN 32

/* ---- files ---- */

static int read_file(const char *path, buffer *out)
{
	FILE *f;
	long size;
	uint8_t *data;

	out->data = NULL;
	out->len = 0;
	f = fopen(path, "rb");
	if (!f)
		return 0;
	if (fseek(f, 0, SEEK_END) != 0 || (size = ftell(f)) < 0 || fseek(f, 0, SEEK_SET) != 0) {
		fclose(f);
		return 0;
	}
	data = malloc(size > 0 ? (size_t)size : 1);
	if (!data) {
		fclose(f);
		return 0;
	}
	if (size > 0 && fread(data, 1, (size_t)size, f) != (size_t)size) {
		free(data);
		fclose(f);
		return 0;
	}
	fclose(f);
	out->data = data;
	out->len = (size_t)size;
	return 1;
}

static int write_file(const char *path, const void *header, size_t header_len,
	const void *data, size_t len)
{
	FILE *f = fopen(path, "wb");
	int ok;

	if (!f)
		return 0;
	ok = 1;
	if (header_len > 0 && fwrite(header, 1, header_len, f) != header_len)
		ok = 0;
	if (ok && len > 0 && fwrite(data, 1, len, f) != len)
		ok = 0;
	if (fclose(f) != 0)
		ok = 0;
	return ok;
}

/* ---- JPEG segments and XMP ---- */

static uint32_t be32(const uint8_t *p)
{
	return ((uint32_t)p[0] << 24) | ((uint32_t)p[1] << 16) | ((uint32_t)p[2] << 8) | p[3];
}

static int has_prefix(const uint8_t *p, size_t len, const char *prefix)
{
	size_t n = strlen(prefix) + 1;	/* the header's terminating NUL too */
	return len >= n && memcmp(p, prefix, n) == 0;
}

/* One extended-XMP chunk: where its payload lies in the file. */
typedef struct {
	char guid[GUID_LEN + 1];
	uint32_t full_len;
	uint32_t offset;
	const uint8_t *data;
	size_t len;
} ext_chunk;

typedef struct {
	const uint8_t *xmp;	/* the standard packet, inside the file buffer */
	size_t xmp_len;
	ext_chunk *chunks;
	size_t chunk_count;
	size_t chunk_cap;
} jpeg_xmp;

/* Walks the JPEG's marker segments up to the image data, collecting the
 * standard XMP packet and all extended-XMP chunks. Returns 0 if the file is
 * not a JPEG. */
static int scan_jpeg(const buffer *file, jpeg_xmp *out)
{
	const uint8_t *p = file->data;
	size_t len = file->len, pos;

	memset(out, 0, sizeof(*out));
	if (len < 4 || p[0] != 0xFF || p[1] != 0xD8)
		return 0;
	pos = 2;
	while (pos + 4 <= len) {
		uint8_t marker;
		size_t seg_len;
		const uint8_t *payload;
		size_t payload_len;

		if (p[pos] != 0xFF)
			break;	/* lost sync; keep what was found */
		while (pos < len && p[pos] == 0xFF)
			pos++;	/* fill bytes */
		if (pos >= len)
			break;
		marker = p[pos++];
		if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
			continue;	/* no length */
		if (marker == 0xD9 || marker == 0xDA)
			break;	/* end of image, start of scan: no more metadata */
		if (pos + 2 > len)
			break;
		seg_len = ((size_t)p[pos] << 8) | p[pos + 1];
		if (seg_len < 2 || pos + seg_len > len)
			break;
		payload = p + pos + 2;
		payload_len = seg_len - 2;
		pos += seg_len;
		if (marker != 0xE1)
			continue;

		if (has_prefix(payload, payload_len, XMP_HEADER)) {
			size_t n = sizeof(XMP_HEADER);
			if (!out->xmp) {
				out->xmp = payload + n;
				out->xmp_len = payload_len - n;
			}
		} else if (has_prefix(payload, payload_len, EXT_HEADER)) {
			size_t n = sizeof(EXT_HEADER);
			ext_chunk *c;

			if (payload_len < n + GUID_LEN + 8)
				continue;
			if (out->chunk_count == out->chunk_cap) {
				size_t cap = out->chunk_cap ? out->chunk_cap * 2 : 8;
				ext_chunk *grown = realloc(out->chunks, cap * sizeof(*grown));
				if (!grown)
					continue;
				out->chunks = grown;
				out->chunk_cap = cap;
			}
			c = &out->chunks[out->chunk_count++];
			memcpy(c->guid, payload + n, GUID_LEN);
			c->guid[GUID_LEN] = '\0';
			c->full_len = be32(payload + n + GUID_LEN);
			c->offset = be32(payload + n + GUID_LEN + 4);
			c->data = payload + n + GUID_LEN + 8;
			c->len = payload_len - n - GUID_LEN - 8;
		}
	}
	return 1;
}

static const uint8_t *find_bytes(const uint8_t *hay, size_t hay_len, const char *needle)
{
	size_t n = strlen(needle), i;

	if (n == 0 || hay_len < n)
		return NULL;
	for (i = 0; i + n <= hay_len; i++)
		if (hay[i] == (uint8_t)needle[0] && memcmp(hay + i, needle, n) == 0)
			return hay + i;
	return NULL;
}

static int is_space(uint8_t c)
{
	return c == ' ' || c == '\t' || c == '\r' || c == '\n';
}

static int is_name_char(uint8_t c)
{
	return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
		|| c == ':' || c == '_' || c == '-' || c == '.';
}

/* Finds the value of a property, as an attribute (name="value" or
 * name='value') or as an element (<name ...>value</name>). Returns a pointer
 * into xmp and its length, or NULL. */
static const uint8_t *find_property(const uint8_t *xmp, size_t xmp_len, const char *name,
	size_t *value_len)
{
	size_t n = strlen(name);
	const uint8_t *end = xmp + xmp_len;
	const uint8_t *at = xmp;

	while (at < end) {
		const uint8_t *hit = find_bytes(at, (size_t)(end - at), name);
		const uint8_t *q;

		if (!hit)
			return NULL;
		at = hit + 1;
		q = hit + n;
		if (q < end && is_name_char(*q))
			continue;	/* a longer name */
		if (hit > xmp && hit[-1] == '<') {
			/* element: skip its attributes, take the text up to '<' */
			const uint8_t *text, *stop;
			while (q < end && *q != '>')
				q++;
			if (q >= end || q[-1] == '/')
				continue;	/* empty element */
			text = q + 1;
			stop = text;
			while (stop < end && *stop != '<')
				stop++;
			if (stop >= end)
				return NULL;
			*value_len = (size_t)(stop - text);
			return text;
		}
		if (hit > xmp && !is_space(hit[-1]))
			continue;	/* a closing tag, or part of another name */
		while (q < end && is_space(*q))
			q++;
		if (q >= end || *q != '=')
			continue;
		q++;
		while (q < end && is_space(*q))
			q++;
		if (q < end && (*q == '"' || *q == '\'')) {
			uint8_t quote = *q;
			const uint8_t *text = q + 1, *stop = text;
			while (stop < end && *stop != quote)
				stop++;
			if (stop >= end)
				return NULL;
			*value_len = (size_t)(stop - text);
			return text;
		}
	}
	return NULL;
}

/* Puts together the extended XMP packet for guid (or for the first GUID seen
 * when guid is NULL). Returns a malloc'ed buffer or NULL. */
static uint8_t *assemble_extended(const jpeg_xmp *x, const char *guid, size_t *out_len)
{
	uint8_t *packet;
	uint32_t full_len;
	size_t i;

	if (x->chunk_count == 0)
		return NULL;
	if (!guid)
		guid = x->chunks[0].guid;
	full_len = 0;
	for (i = 0; i < x->chunk_count; i++)
		if (strcmp(x->chunks[i].guid, guid) == 0) {
			full_len = x->chunks[i].full_len;
			break;
		}
	if (full_len == 0)
		return NULL;
	packet = calloc(1, full_len);
	if (!packet)
		return NULL;
	for (i = 0; i < x->chunk_count; i++) {
		const ext_chunk *c = &x->chunks[i];
		size_t n;
		if (strcmp(c->guid, guid) != 0 || c->offset >= full_len)
			continue;
		n = c->len;
		if (n > full_len - c->offset)
			n = full_len - c->offset;
		memcpy(packet + c->offset, c->data, n);
	}
	*out_len = full_len;
	return packet;
}

/* ---- base64 ---- */

static int b64_value(uint8_t c)
{
	if (c >= 'A' && c <= 'Z')
		return c - 'A';
	if (c >= 'a' && c <= 'z')
		return c - 'a' + 26;
	if (c >= '0' && c <= '9')
		return c - '0' + 52;
	if (c == '+' || c == '-')
		return 62;
	if (c == '/' || c == '_')
		return 63;
	return -1;
}

/* Decodes base64, skipping whitespace and anything else outside the alphabet
 * (line breaks, character references); stops at '='. */
static uint8_t *b64_decode(const uint8_t *text, size_t len, size_t *out_len)
{
	uint8_t *out = malloc(len / 4 * 3 + 3);
	uint32_t acc = 0;
	int bits = 0;
	size_t i, n = 0;

	if (!out)
		return NULL;
	for (i = 0; i < len; i++) {
		int v;
		if (text[i] == '=')
			break;
		if (text[i] == '&') {	/* skip a character reference such as &#xA; */
			while (i < len && text[i] != ';')
				i++;
			continue;
		}
		v = b64_value(text[i]);
		if (v < 0)
			continue;
		acc = (acc << 6) | (uint32_t)v;
		bits += 6;
		if (bits >= 8) {
			bits -= 8;
			out[n++] = (uint8_t)(acc >> bits);
		}
	}
	*out_len = n;
	return out;
}

/* ---- the entry point ---- */

static int contains_ci(const uint8_t *s, size_t len, const char *word)
{
	size_t n = strlen(word), i, j;

	for (i = 0; i + n <= len; i++) {
		for (j = 0; j < n; j++) {
			uint8_t c = s[i + j];
			if (c >= 'A' && c <= 'Z')
				c = (uint8_t)(c - 'A' + 'a');
			if (c != (uint8_t)word[j])
				break;
		}
		if (j == n)
			return 1;
	}
	return 0;
}

static int write_pgm(const char *path, const uint8_t *image, size_t image_len)
{
	int w = 0, h = 0, comp = 0, ok;
	char header[64];
	int header_len;
	uint8_t *grey;

	if (image_len > INT_MAX)
		return 0;
	grey = stbi_load_from_memory(image, (int)image_len, &w, &h, &comp, 1);
	if (!grey)
		return 0;
	header_len = snprintf(header, sizeof(header), "P5\n%d %d\n255\n", w, h);
	ok = write_file(path, header, (size_t)header_len, grey, (size_t)w * (size_t)h);
	stbi_image_free(grey);
	return ok;
}

EXPORT int extractDepth(const char *source, const char *dest_color, const char *dest_depth_pgm,
	const char *dest_depth_jpg, const char *dest_extra_pgm, const char *dest_extra_jpg)
{
	buffer file;
	jpeg_xmp xmp;
	uint8_t *extended = NULL, *depth = NULL;
	size_t extended_len = 0, depth_len = 0;
	const uint8_t *data = NULL, *mime = NULL;
	size_t data_len = 0, mime_len = 0;
	int result = RESULT_FAILED;
	int is_jpeg;

	(void)dest_extra_pgm;
	(void)dest_extra_jpg;

	if (!source || !read_file(source, &file))
		return RESULT_FAILED;
	if (!scan_jpeg(&file, &xmp))
		goto done;

	/* The standard packet names the extended one's GUID. */
	if (xmp.chunk_count > 0) {
		char guid[GUID_LEN + 1];
		const char *want = NULL;
		size_t guid_len = 0;
		const uint8_t *g = xmp.xmp
			? find_property(xmp.xmp, xmp.xmp_len, "xmpNote:HasExtendedXMP", &guid_len)
			: NULL;
		if (g && guid_len == GUID_LEN) {
			memcpy(guid, g, GUID_LEN);
			guid[GUID_LEN] = '\0';
			want = guid;
		}
		extended = assemble_extended(&xmp, want, &extended_len);
		if (!extended && want)
			extended = assemble_extended(&xmp, NULL, &extended_len);
	}

	if (xmp.xmp) {
		data = find_property(xmp.xmp, xmp.xmp_len, "GDepth:Data", &data_len);
		mime = find_property(xmp.xmp, xmp.xmp_len, "GDepth:Mime", &mime_len);
	}
	if (extended) {
		if (!data || data_len == 0)
			data = find_property(extended, extended_len, "GDepth:Data", &data_len);
		if (!mime || mime_len == 0)
			mime = find_property(extended, extended_len, "GDepth:Mime", &mime_len);
	}
	if (!data || data_len == 0)
		goto done;
	depth = b64_decode(data, data_len, &depth_len);
	if (!depth || depth_len < 4)
		goto done;

	/* The bytes decide; GDepth:Mime only when they are not recognisable. */
	if (depth[0] == 0xFF && depth[1] == 0xD8)
		is_jpeg = 1;
	else if (depth[0] == 0x89 && depth[1] == 'P' && depth[2] == 'N' && depth[3] == 'G')
		is_jpeg = 0;
	else
		is_jpeg = mime && contains_ci(mime, mime_len, "jpeg");

	if (is_jpeg) {
		if (dest_depth_jpg && !write_file(dest_depth_jpg, NULL, 0, depth, depth_len))
			goto done;
		result = RESULT_DEPTH_WAS_JPEG;
	} else {
		if (dest_depth_pgm && !write_pgm(dest_depth_pgm, depth, depth_len))
			goto done;
		if (!dest_depth_pgm) {
			/* nothing to write, but the data must still be an image */
			int w, h, comp;
			if (depth_len > INT_MAX || !stbi_info_from_memory(depth, (int)depth_len, &w, &h, &comp))
				goto done;
		}
		result = RESULT_DEPTH_WAS_PGM;
	}

	/* The photo itself, as it is. */
	if (dest_color && !write_file(dest_color, NULL, 0, file.data, file.len))
		result = RESULT_FAILED;

done:
	free(depth);
	free(extended);
	free(xmp.chunks);
	free(file.data);
	return result;
}
