/* Stand-in for the maker's native library: converts a cadastral VFK file into the SVG that the
   plug-in's MapGenerator draws (parcel boundary lines and parcel number labels). */
#define _POSIX_C_SOURCE 200809L
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

typedef struct { long long id; double x, y; } Point;
typedef struct { long long hp, bp; double order; } BoundaryPoint;
typedef struct { long long id, parcel; } Boundary;
typedef struct { long long id; char number[64]; } Parcel;
typedef struct { long long parcel, bp; } ParcelPoint;

typedef struct { void *items; size_t count, capacity, size; } Array;

static void *push(Array *a)
{
    if (a->count == a->capacity)
    {
        a->capacity = a->capacity ? a->capacity * 2 : 64;
        a->items = realloc(a->items, a->capacity * a->size);
    }
    return (char *)a->items + a->size * a->count++;
}

/* The blocks read, each with the columns taken by name from its &B line. */
enum { SOBR, SBP, HP, PAR, BLOCKS };
static const char *blockNames[BLOCKS] = { "SOBR", "SBP", "HP", "PAR" };
static const char *columnNames[BLOCKS][3] = {
    { "ID", "SOURADNICE_Y", "SOURADNICE_X" },
    { "BP_ID", "PORADOVE_CISLO_BODU", "HP_ID" },
    { "ID", "PAR_ID_1", NULL },
    { "ID", "KMENOVE_CISLO_PAR", "PODDELENI_CISLA_PAR" },
};

static int compareIds(const void *a, const void *b)
{
    long long x = *(const long long *)a, y = *(const long long *)b;
    return (x > y) - (x < y);
}

static int compareBoundaryPoints(const void *a, const void *b)
{
    const BoundaryPoint *x = a, *y = b;
    if (x->hp != y->hp)
        return (x->hp > y->hp) - (x->hp < y->hp);
    return (x->order > y->order) - (x->order < y->order);
}

static int compareParcelPoints(const void *a, const void *b)
{
    const ParcelPoint *x = a, *y = b;
    if (x->parcel != y->parcel)
        return (x->parcel > y->parcel) - (x->parcel < y->parcel);
    return (x->bp > y->bp) - (x->bp < y->bp);
}

/* Splits a VFK row at semicolons outside double quotes, removing the quotes. */
static int splitFields(char *s, char **fields, int max)
{
    int n = 0;
    while (n < max)
    {
        char *out = s;
        fields[n++] = s;
        int quoted = 0;
        for (; *s && (quoted || *s != ';'); s++)
        {
            if (*s == '"')
                quoted = !quoted;
            else
                *out++ = *s;
        }
        int more = *s == ';';
        *out = '\0';
        if (!more)
            break;
        s++;
    }
    return n;
}

static char *utf8Path(const char16_t *path)
{
    size_t length = 0;
    while (path[length])
        length++;
    char *out = malloc(length * 3 + 1), *p = out;
    for (size_t i = 0; i < length; i++)
    {
        unsigned long c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && path[i + 1] >= 0xDC00 && path[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        if (c < 0x80)
            *p++ = (char)c;
        else if (c < 0x800)
        {
            *p++ = (char)(0xC0 | (c >> 6));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            *p++ = (char)(0xE0 | (c >> 12));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            *p++ = (char)(0xF0 | (c >> 18));
            *p++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = '\0';
    return out;
}

/* The first index whose leading id is not below the key, in an array sorted by that id. */
static size_t lowerBound(const void *items, size_t count, size_t size, long long key)
{
    size_t low = 0, high = count;
    while (low < high)
    {
        size_t middle = (low + high) / 2;
        if (*(const long long *)((const char *)items + middle * size) < key)
            low = middle + 1;
        else
            high = middle;
    }
    return low;
}

static Point *findPoint(Array *points, long long id)
{
    return bsearch(&id, points->items, points->count, sizeof(Point), compareIds);
}

/* Reads the VFK file and writes the SVG beside it (same name, .svg). Returns 0 when the file
   cannot be read or written, or holds no point. */
int CadastreTools_ParseVfk(const char16_t *vfkPath, int units, int originAtCentre)
{
    Array points = { 0, 0, 0, sizeof(Point) }, boundaryPoints = { 0, 0, 0, sizeof(BoundaryPoint) };
    Array boundaries = { 0, 0, 0, sizeof(Boundary) }, parcels = { 0, 0, 0, sizeof(Parcel) };
    Array parcelPoints = { 0, 0, 0, sizeof(ParcelPoint) };
    int columns[BLOCKS][3];
    memset(columns, -1, sizeof columns);
    char *path = utf8Path(vfkPath);
    FILE *in = fopen(path, "rb");
    int result = 0;
    if (!in)
        goto done;

    char *line = NULL, *fields[512];
    size_t lineSize = 0;
    while (getline(&line, &lineSize, in) > 0)
    {
        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] != '&' || (line[1] != 'B' && line[1] != 'D'))
            continue;
        int n = splitFields(line + 2, fields, 512), block = 0;
        while (block < BLOCKS && strcmp(fields[0], blockNames[block]) != 0)
            block++;
        if (block == BLOCKS)
            continue;
        if (line[1] == 'B')
        {
            for (int i = 1; i < n; i++)
            {
                fields[i][strcspn(fields[i], " ")] = '\0';
                for (int c = 0; c < 3; c++)
                    if (columnNames[block][c] && strcmp(fields[i], columnNames[block][c]) == 0)
                        columns[block][c] = i - 1;
            }
            continue;
        }
        char *v[3] = { "", "", "" };
        for (int c = 0; c < 3; c++)
            if (columns[block][c] >= 0 && columns[block][c] + 1 < n)
                v[c] = fields[columns[block][c] + 1];
        if (block == SOBR)
        {
            Point *p = push(&points);
            p->id = atoll(v[0]);
            p->x = -atof(v[1]);
            p->y = -atof(v[2]);
        }
        else if (block == SBP)
        {
            BoundaryPoint *p = push(&boundaryPoints);
            p->bp = atoll(v[0]);
            p->order = atof(v[1]);
            p->hp = atoll(v[2]);
        }
        else if (block == HP)
        {
            Boundary *b = push(&boundaries);
            b->id = atoll(v[0]);
            b->parcel = atoll(v[1]);
        }
        else
        {
            Parcel *p = push(&parcels);
            p->id = atoll(v[0]);
            snprintf(p->number, sizeof p->number, *v[2] ? "%s/%s" : "%s", v[1], v[2]);
        }
    }
    free(line);
    fclose(in);
    if (points.count == 0)
        goto done;

    qsort(points.items, points.count, sizeof(Point), compareIds);
    qsort(boundaryPoints.items, boundaryPoints.count, sizeof(BoundaryPoint), compareBoundaryPoints);
    Point *pts = points.items;
    double minX = pts[0].x, maxX = pts[0].x, minY = pts[0].y, maxY = pts[0].y;
    for (size_t i = 1; i < points.count; i++)
    {
        minX = pts[i].x < minX ? pts[i].x : minX;
        maxX = pts[i].x > maxX ? pts[i].x : maxX;
        minY = pts[i].y < minY ? pts[i].y : minY;
        maxY = pts[i].y > maxY ? pts[i].y : maxY;
    }

    char *svgPath = malloc(strlen(path) + 5);
    strcpy(svgPath, path);
    char *dot = strrchr(svgPath, '.');
    strcpy(dot && !strchr(dot, '/') ? dot : svgPath + strlen(svgPath), ".svg");
    FILE *out = fopen(svgPath, "w");
    free(svgPath);
    if (!out)
        goto done;

    fprintf(out, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<svg xmlns=\"http://www.w3.org/2000/svg\" units=\"%d\"", units);
    if (originAtCentre)
        fprintf(out, " origin=\"%.15g %.15g\"", (minX + maxX) / 2, (minY + maxY) / 2);
    fprintf(out, ">\n  <g layer=\"BT_hranice_parcel\" color=\"255,0,0\" lineweight=\"25\">\n");
    BoundaryPoint *bps = boundaryPoints.items;
    Boundary *hps = boundaries.items;
    for (size_t h = 0; h < boundaries.count; h++)
    {
        size_t first = lowerBound(bps, boundaryPoints.count, sizeof(BoundaryPoint), hps[h].id);
        const char *command = "M ";
        fprintf(out, "    <path id=\"%lld\" d=\"", hps[h].parcel);
        for (size_t i = first; i < boundaryPoints.count && bps[i].hp == hps[h].id; i++)
        {
            Point *p = findPoint(&points, bps[i].bp);
            if (!p)
                continue;
            fprintf(out, "%s%.15g %.15g", command, p->x, p->y);
            command = " L ";
            ParcelPoint *pp = push(&parcelPoints);
            pp->parcel = hps[h].parcel;
            pp->bp = bps[i].bp;
        }
        fprintf(out, "\"/>\n");
    }
    fprintf(out, "  </g>\n  <g layer=\"BT_text_parcel\" color=\"0,0,0\" textstyle=\"BT_parcel\" font-size=\"2\">\n");

    /* Each parcel is labelled at the mean of its distinct boundary points. */
    qsort(parcelPoints.items, parcelPoints.count, sizeof(ParcelPoint), compareParcelPoints);
    ParcelPoint *pps = parcelPoints.items;
    Parcel *pars = parcels.items;
    for (size_t k = 0; k < parcels.count; k++)
    {
        double sumX = 0, sumY = 0;
        int count = 0;
        size_t first = lowerBound(pps, parcelPoints.count, sizeof(ParcelPoint), pars[k].id);
        for (size_t i = first; i < parcelPoints.count && pps[i].parcel == pars[k].id; i++)
        {
            if (i > first && pps[i - 1].bp == pps[i].bp)
                continue;
            Point *p = findPoint(&points, pps[i].bp);
            sumX += p->x;
            sumY += p->y;
            count++;
        }
        if (count > 0)
            fprintf(out, "    <text id=\"%lld\" x=\"%.15g\" y=\"%.15g\" font-size=\"2\" text-anchor=\"middle\" dominant-baseline=\"middle\">%s</text>\n",
                pars[k].id, sumX / count, sumY / count, pars[k].number);
    }
    fprintf(out, "  </g>\n</svg>\n");
    result = fclose(out) == 0;

done:
    free(path);
    free(points.items);
    free(boundaryPoints.items);
    free(boundaries.items);
    free(parcels.items);
    free(parcelPoints.items);
    return result;
}
