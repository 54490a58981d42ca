/*
 * A stand-in for the Genesys hub vendor's update tool (GenesysHubTool.exe), which cannot be had
 * here. It answers only the commands GenesysFWUpdateService sends:
 *
 *   -version          first output line is the tool's version
 *   -info             "ModelName: ...", "Version: ...", "BOM: ..." lines for the hub
 *   -update "<file>"  flashes the image: "Progress: N" lines up to 100, exit 0 on success;
 *                     a missing, short (< 1 KiB) or unreadable image exits 1 with a message on stderr
 *
 * The hub it drives is a state of its own, kept in the folder named by ZALMENIA_GENESYS_STATE
 * (default: the tool's own folder):
 *   genesys_state.txt    "ModelName=", "Version=", "BOM=", "ImageSize=" lines
 *   genesys_firmware.bin a copy of the image it was last given
 * With no state file the hub is a ZG34W9 at version 1.0.0 with BOM A00 and no image.
 *
 * An image whose first bytes are "VER=x.y.z\n" sets the new firmware version to x.y.z; any other
 * image bumps the last number of the current version.
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define TOOL_VERSION "1.0.0.0"
#define STATE_FILE "genesys_state.txt"
#define IMAGE_FILE "genesys_firmware.bin"
#define MIN_IMAGE 1024
#define FIELD 128

struct hub {
    char model[FIELD];
    char version[FIELD];
    char bom[FIELD];
    long image_size;
};

static char state_dir[4096];

static void find_state_dir(void)
{
    const char *env = getenv("ZALMENIA_GENESYS_STATE");
    if (env && *env) {
        snprintf(state_dir, sizeof state_dir, "%s", env);
        return;
    }
    ssize_t n = readlink("/proc/self/exe", state_dir, sizeof state_dir - 1);
    if (n <= 0) {
        strcpy(state_dir, ".");
        return;
    }
    state_dir[n] = '\0';
    char *slash = strrchr(state_dir, '/');
    if (slash)
        *slash = '\0';
}

static void state_path(char *out, size_t size, const char *name)
{
    snprintf(out, size, "%s/%s", state_dir, name);
}

static void load(struct hub *h)
{
    strcpy(h->model, "ZG34W9");
    strcpy(h->version, "1.0.0");
    strcpy(h->bom, "A00");
    h->image_size = 0;

    char path[4200], line[512];
    state_path(path, sizeof path, STATE_FILE);
    FILE *f = fopen(path, "r");
    if (!f)
        return;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = '\0';
        char *eq = strchr(line, '=');
        if (!eq)
            continue;
        *eq++ = '\0';
        if (!strcmp(line, "ModelName"))
            snprintf(h->model, FIELD, "%s", eq);
        else if (!strcmp(line, "Version"))
            snprintf(h->version, FIELD, "%s", eq);
        else if (!strcmp(line, "BOM"))
            snprintf(h->bom, FIELD, "%s", eq);
        else if (!strcmp(line, "ImageSize"))
            h->image_size = atol(eq);
    }
    fclose(f);
}

static int save(const struct hub *h)
{
    char path[4200], tmp[4300];
    state_path(path, sizeof path, STATE_FILE);
    snprintf(tmp, sizeof tmp, "%s.tmp", path);
    FILE *f = fopen(tmp, "w");
    if (!f)
        return -1;
    fprintf(f, "ModelName=%s\nVersion=%s\nBOM=%s\nImageSize=%ld\n", h->model, h->version, h->bom, h->image_size);
    if (fclose(f) != 0)
        return -1;
    return rename(tmp, path);
}

/* The image's own version if it starts with "VER=x.y.z\n", else the current one bumped. */
static void next_version(const unsigned char *image, long size, char *version)
{
    if (size > 4 && !memcmp(image, "VER=", 4)) {
        const unsigned char *end = memchr(image + 4, '\n', size - 4 < FIELD - 1 ? size - 4 : FIELD - 1);
        if (end && end > image + 4) {
            size_t len = end - (image + 4);
            memcpy(version, image + 4, len);
            version[len] = '\0';
            return;
        }
    }
    char *dot = strrchr(version, '.');
    char *num = dot ? dot + 1 : version;
    long n = atol(num);
    snprintf(num, FIELD - (num - version), "%ld", n + 1);
}

static int update(const char *file)
{
    FILE *in = fopen(file, "rb");
    if (!in) {
        fprintf(stderr, "cannot open image %s: %s\n", file, strerror(errno));
        return 1;
    }
    fseek(in, 0, SEEK_END);
    long size = ftell(in);
    fseek(in, 0, SEEK_SET);
    if (size < MIN_IMAGE) {
        fclose(in);
        fprintf(stderr, "image %s is %ld bytes, an image holds at least %d\n", file, size, MIN_IMAGE);
        return 1;
    }
    unsigned char *image = malloc(size);
    if (!image || fread(image, 1, size, in) != (size_t)size) {
        fclose(in);
        free(image);
        fprintf(stderr, "cannot read image %s\n", file);
        return 1;
    }
    fclose(in);

    struct hub h;
    load(&h);

    char path[4200], tmp[4300];
    state_path(path, sizeof path, IMAGE_FILE);
    snprintf(tmp, sizeof tmp, "%s.tmp", path);
    FILE *out = fopen(tmp, "wb");
    if (!out) {
        free(image);
        fprintf(stderr, "cannot write %s: %s\n", tmp, strerror(errno));
        return 1;
    }
    /* Written in ten parts, one progress line after each. */
    long done = 0;
    for (int step = 1; step <= 10; step++) {
        long upto = size * step / 10;
        if (fwrite(image + done, 1, upto - done, out) != (size_t)(upto - done)) {
            fclose(out);
            free(image);
            fprintf(stderr, "write to %s failed\n", tmp);
            return 1;
        }
        done = upto;
        printf("Progress: %d\n", step * 10);
        fflush(stdout);
    }
    if (fclose(out) != 0 || rename(tmp, path) != 0) {
        free(image);
        fprintf(stderr, "cannot store image in %s\n", path);
        return 1;
    }

    next_version(image, size, h.version);
    h.image_size = size;
    free(image);
    if (save(&h) != 0) {
        fprintf(stderr, "cannot save state in %s\n", state_dir);
        return 1;
    }
    printf("Update done, version %s\n", h.version);
    return 0;
}

int main(int argc, char **argv)
{
    find_state_dir();
    if (argc == 2 && !strcmp(argv[1], "-version")) {
        printf("%s\n", TOOL_VERSION);
        return 0;
    }
    if (argc == 2 && !strcmp(argv[1], "-info")) {
        struct hub h;
        load(&h);
        printf("ModelName: %s\nVersion: %s\nBOM: %s\n", h.model, h.version, h.bom);
        return 0;
    }
    if (argc == 3 && !strcmp(argv[1], "-update"))
        return update(argv[2]);
    fprintf(stderr, "usage: %s -version | -info | -update \"<file>\"\n", argv[0]);
    return 2;
}
