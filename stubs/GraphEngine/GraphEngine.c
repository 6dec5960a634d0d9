/*
 * Stand-in for the native graph engine behind GUILib's ScanGraph; the real engine is outside this project.
 * ScanGraph calls two of its functions under the name "LLHelpers.dll": GetGraphDrawingRect and GetDataFromX.
 * The project's own LLHelpers (NetFSTools) does not have them and is left as it is: GUILib.dll.config,
 * copied beside GUILib.dll by whatever references this stand-in, points GUILib's "LLHelpers.dll" here.
 * The other functions are the host's part: they make a graph, record reads (LBA, time in ms) and free it.
 * A graph maps LBA 0..max_lba onto the columns of its drawing rectangle, keeps the slowest read of each
 * column and draws it as a bar, coloured by time, into a 32bpp PArgb pixel buffer (ScanGraph.GraphBitmapPtr).
 */
#include <stdint.h>
#include <stdlib.h>

#define MARGIN 8
/* ScanGraph draws its pointer in the 5 rows above the drawing rectangle and repaints only those on a move. */
#define MARGIN_TOP 5
#define SCALE_MS 600
#define NO_DATA_TIMEOUT -90

typedef struct {
	int width, height;
	int x, y, w, h;
	int64_t max_lba;
	int64_t *lba;
	int *timeout_ms;
	uint32_t *pixels;
} Graph;

static void Fill(Graph *g, int x0, int y0, int x1, int y1, uint32_t color)
{
	for (int y = y0; y < y1; y++)
		for (int x = x0; x < x1; x++)
			g->pixels[(size_t)y * g->width + x] = color;
}

static uint32_t TimeColor(int timeout_ms)
{
	if (timeout_ms < 20)
		return 0xFF30A030;
	if (timeout_ms < 150)
		return 0xFFE0C020;
	if (timeout_ms < 500)
		return 0xFFF08020;
	return 0xFFE02020;
}

Graph *CreateGraph(int width, int height, int64_t max_lba)
{
	if (width < 2 * MARGIN + 1 || height < MARGIN_TOP + MARGIN + 1 || max_lba <= 0)
		return NULL;
	Graph *g = calloc(1, sizeof(Graph));
	g->width = width;
	g->height = height;
	g->x = MARGIN;
	g->y = MARGIN_TOP;
	g->w = width - 2 * MARGIN;
	g->h = height - MARGIN_TOP - MARGIN;
	g->max_lba = max_lba;
	g->lba = malloc(g->w * sizeof(int64_t));
	g->timeout_ms = malloc(g->w * sizeof(int));
	g->pixels = malloc((size_t)width * height * 4);
	for (int i = 0; i < g->w; i++) {
		g->lba[i] = -1;
		g->timeout_ms[i] = NO_DATA_TIMEOUT;
	}
	Fill(g, 0, 0, width, height, 0xFF000000);
	Fill(g, g->x - 1, g->y - 1, g->x + g->w + 1, g->y + g->h + 1, 0xFF404040);
	Fill(g, g->x, g->y, g->x + g->w, g->y + g->h, 0xFF101010);
	return g;
}

void AddRecord(Graph *g, int64_t lba, int timeout_ms)
{
	if (lba < 0 || lba >= g->max_lba)
		return;
	int col = (int)(lba * g->w / g->max_lba);
	if (g->lba[col] != -1 && g->timeout_ms[col] >= timeout_ms)
		return;
	g->lba[col] = lba;
	g->timeout_ms[col] = timeout_ms;
	int bar = (int)((int64_t)(timeout_ms + 1) * g->h / SCALE_MS);
	if (bar > g->h)
		bar = g->h;
	Fill(g, g->x + col, g->y, g->x + col + 1, g->y + g->h - bar, 0xFF101010);
	Fill(g, g->x + col, g->y + g->h - bar, g->x + col + 1, g->y + g->h, TimeColor(timeout_ms));
}

uint32_t *GetGraphBitmap(Graph *g)
{
	return g->pixels;
}

void FreeGraph(Graph *g)
{
	if (g == NULL)
		return;
	free(g->lba);
	free(g->timeout_ms);
	free(g->pixels);
	free(g);
}

void GetGraphDrawingRect(Graph *g, int *x, int *y, int *width, int *height)
{
	*x = g->x;
	*y = g->y;
	*width = g->w;
	*height = g->h;
}

/* The read drawn at column x: its LBA and time, or -1 and NO_DATA_TIMEOUT where there is none. */
void GetDataFromX(Graph *g, int x, int64_t *lba, int *timeout_ms)
{
	int col = x - g->x;
	if (col < 0 || col >= g->w) {
		*lba = -1;
		*timeout_ms = NO_DATA_TIMEOUT;
		return;
	}
	*lba = g->lba[col];
	*timeout_ms = g->timeout_ms[col];
}
