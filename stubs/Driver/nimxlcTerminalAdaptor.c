/* Stand-in for the terminal driver library nimxlcTerminalAdaptor.dll, which cannot be had here.
 * Its devices come from the text file named by the environment variable NIMXLC_TERMINALS, read
 * afresh by each call that needs it: one device a line,
 *   <device> <0|1: supports the on-board clock> <terminal>:<visibility> ...
 * and '#' starts a comment. */
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct nierr_Status
{
	int32_t code;
	uint32_t capacity;
	int32_t (*reallocJson)(struct nierr_Status *status, uint32_t size);
	char *json;
} nierr_Status;

/* A device (name, clock flag "0"/"1", its terminals) or a terminal (name, visibility). A container
 * is a node whose items are its children; an iterator points at one item. */
typedef struct node
{
	char *name;
	char *detail;
	size_t count;
	struct node *items;
} node;

typedef struct
{
	node cache;
} session;

static void set_error(nierr_Status *status, int32_t code, const char *json)
{
	uint32_t size = (uint32_t)strlen(json) + 2;
	status->code = code;
	if (size <= status->capacity || status->reallocJson(status, size))
	{
		strcpy(status->json, json);
	}
}

/* Returns the file's bytes, NUL-terminated, and their count; NULL with an error when unreadable. */
static char *read_terminals_file(size_t *length, nierr_Status *status)
{
	const char *path = getenv("NIMXLC_TERMINALS");
	FILE *file = path ? fopen(path, "rb") : NULL;
	char *text = NULL;
	if (file)
	{
		fseek(file, 0, SEEK_END);
		*length = (size_t)ftell(file);
		rewind(file);
		text = malloc(*length + 1);
		*length = fread(text, 1, *length, file);
		text[*length] = '\0';
		fclose(file);
	}
	else
	{
		set_error(status, -1, "{\"error\":\"the file named by NIMXLC_TERMINALS cannot be read\"}");
	}
	return text;
}

/* FNV-1a over the file's bytes, so any edit changes the number. */
static uint32_t change_number(nierr_Status *status)
{
	size_t length;
	uint32_t hash = 2166136261u;
	char *text = read_terminals_file(&length, status);
	for (size_t i = 0; text && i < length; i++)
	{
		hash = (hash ^ (unsigned char)text[i]) * 16777619u;
	}
	free(text);
	return hash;
}

static node *add_item(node *parent, const char *name, const char *detail)
{
	parent->items = realloc(parent->items, (parent->count + 1) * sizeof(node));
	node *item = &parent->items[parent->count++];
	*item = (node){ strdup(name), strdup(detail), 0, NULL };
	return item;
}

static void free_items(node *parent)
{
	for (size_t i = 0; i < parent->count; i++)
	{
		free(parent->items[i].name);
		free(parent->items[i].detail);
		free_items(&parent->items[i]);
	}
	free(parent->items);
	parent->count = 0;
	parent->items = NULL;
}

static node *copy_items(const node *from, node *to)
{
	for (size_t i = 0; i < from->count; i++)
	{
		copy_items(&from->items[i], add_item(to, from->items[i].name, from->items[i].detail));
	}
	return to;
}

static void parse(char *text, node *devices)
{
	for (char *line = text, *end; line; line = end)
	{
		end = strchr(line, '\n');
		if (end)
		{
			*end++ = '\0';
		}
		char *comment = strchr(line, '#');
		if (comment)
		{
			*comment = '\0';
		}
		char *rest, *name = strtok_r(line, " \t\r", &rest), *clock = strtok_r(NULL, " \t\r", &rest);
		if (!name)
		{
			continue;
		}
		node *device = add_item(devices, name, clock ? clock : "0");
		for (char *word; (word = strtok_r(NULL, " \t\r", &rest));)
		{
			char *colon = strrchr(word, ':');
			if (colon)
			{
				*colon++ = '\0';
			}
			add_item(device, word, colon ? colon : "");
		}
	}
}

/* The calls that can fail do nothing when handed a status whose code is already negative. */

session *nimxlc_ta_nimxlc_createSession(const char *hostname, nierr_Status *status)
{
	return status->code < 0 ? NULL : calloc(1, sizeof(session));
}

void nimxlc_ta_nimxlc_destroySession(session *s)
{
	free_items(&s->cache);
	free(s);
}

void nimxlc_ta_nimxlc_refreshTerminalCache(session *s, nierr_Status *status)
{
	size_t length;
	char *text;
	if (status->code < 0 || !(text = read_terminals_file(&length, status)))
	{
		return;
	}
	free_items(&s->cache);
	parse(text, &s->cache);
	free(text);
}

uint32_t nimxlc_ta_nimxlc_getSystemChangeNumber(session *s, nierr_Status *status)
{
	return status->code < 0 ? 0 : change_number(status);
}

bool nimxlc_ta_nimxlc_hasTerminalInformationChanged(session *s, uint32_t systemChangeNumber, nierr_Status *status)
{
	if (status->code < 0)
	{
		return false;
	}
	uint32_t current = change_number(status);
	return status->code >= 0 && current != systemChangeNumber;
}

node *nimxlc_ta_nimxlc_getDeviceContainer(session *s, nierr_Status *status)
{
	return status->code < 0 ? NULL : copy_items(&s->cache, calloc(1, sizeof(node)));
}

node *nimxlc_ta_nimxlc_DeviceContainer_begin(node *container)
{
	return container->items;
}

void nimxlc_ta_nimxlc_DeviceIterator_next(node **iterator)
{
	++*iterator;
}

bool nimxlc_ta_nimxlc_DeviceIterator_isEnd(node *container, node *iterator)
{
	return iterator == container->items + container->count;
}

const char *nimxlc_ta_nimxlc_DeviceIterator_getDeviceName(node *container, node *iterator, nierr_Status *status)
{
	return iterator->name;
}

bool nimxlc_ta_nimxlc_DeviceIterator_supportsOnBoardClock(node *container, node *iterator, nierr_Status *status)
{
	return strcmp(iterator->detail, "1") == 0;
}

node *nimxlc_ta_nimxlc_DeviceIterator_getTerminalContainer(node *container, node *iterator, nierr_Status *status)
{
	return copy_items(iterator, calloc(1, sizeof(node)));
}

void nimxlc_ta_nimxlc_DeviceContainer_destroy(node *container)
{
	free_items(container);
	free(container);
}

node *nimxlc_ta_nimxlc_TerminalContainer_begin(node *container)
{
	return container->items;
}

void nimxlc_ta_nimxlc_TerminalIterator_next(node **iterator)
{
	++*iterator;
}

bool nimxlc_ta_nimxlc_TerminalIterator_isEnd(node *container, node *iterator)
{
	return iterator == container->items + container->count;
}

const char *nimxlc_ta_nimxlc_TerminalIterator_getTerminalName(node *container, node *iterator, nierr_Status *status)
{
	return iterator->name;
}

const char *nimxlc_ta_nimxlc_TerminalIterator_getVisibility(node *container, node *iterator, nierr_Status *status)
{
	return iterator->detail;
}

void nimxlc_ta_nimxlc_TerminalContainer_destroy(node *container)
{
	nimxlc_ta_nimxlc_DeviceContainer_destroy(container);
}
