/* Stand-in for the RSA ACE/Agent library aceclnt and the SecurID server behind it (a sign-in service that can't be
 * had here). Users come from the file "aceusers" beside this library, one a line: name, PIN ("-" when the user must
 * set a new PIN), token code, and, when the server asks for it, the next token code. A passcode is PIN + token code. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ACM_OK 0
#define ACM_ACCESS_DENIED 1
#define ACM_NEXT_CODE_REQUIRED 2
#define ACM_NEW_PIN_REQUIRED 5
#define ACM_NEW_PIN_ACCEPTED 6
#define ACM_NEW_PIN_REJECTED 7
#define ACM_NO_SERVER 23
#define ACE_ERR_INVALID_HANDLE 101
#define ACE_INVALID_ARG 800
#define ACE_UNDEFINED_NEXT_PASSCODE 903
#define PIN_MIN 4
#define PIN_MAX 8

typedef struct { char min, max, selectable, alphanumeric; char system[18]; } SD_PIN;
typedef struct { int used, state; char user[64], pin[16], token[16], next[16], system[PIN_MAX + 1]; } session;
static session sessions[64];

static void users_path(char *path, size_t size)
{
	Dl_info info;
	dladdr((void *)users_path, &info);
	snprintf(path, size, "%s", info.dli_fname);
	char *slash = strrchr(path, '/');
	snprintf(slash ? slash + 1 : path, size - (slash ? slash + 1 - path : 0), "aceusers");
}

static session *get(int handle)
{
	return handle >= 1 && handle <= 64 && sessions[handle - 1].used ? &sessions[handle - 1] : NULL;
}

int SD_Init(int *handle)
{
	char path[4096];
	users_path(path, sizeof path);
	FILE *f = fopen(path, "r");
	if (!f)
		return ACM_NO_SERVER;
	fclose(f);
	for (int i = 0; i < 64; i++)
		if (!sessions[i].used) {
			memset(&sessions[i], 0, sizeof sessions[i]);
			sessions[i].used = 1;
			*handle = i + 1;
			return ACM_OK;
		}
	return ACM_NO_SERVER;
}

/* Looks the user up in the users file. */
int SD_Lock(int handle, const char *user)
{
	session *s = get(handle);
	char path[4096], line[256], name[64], pin[16], token[16], next[16];
	if (!s)
		return ACE_ERR_INVALID_HANDLE;
	users_path(path, sizeof path);
	FILE *f = fopen(path, "r");
	if (!f)
		return ACM_NO_SERVER;
	s->user[0] = 0;
	while (user && fgets(line, sizeof line, f)) {
		next[0] = 0;
		if (line[0] != '#' && sscanf(line, "%63s %15s %15s %15s", name, pin, token, next) >= 3 && !strcmp(name, user)) {
			strcpy(s->user, name);
			strcpy(s->pin, pin);
			strcpy(s->token, token);
			strcpy(s->next, next);
		}
	}
	fclose(f);
	return ACM_OK;
}

int SD_Check(int handle, const char *passcode, const char *user)
{
	session *s = get(handle);
	char expected[32];
	if (!s)
		return ACE_ERR_INVALID_HANDLE;
	if (!s->user[0] || !passcode || !user || strcmp(user, s->user))
		return ACM_ACCESS_DENIED;
	if (!strcmp(s->pin, "-"))
		return !strcmp(passcode, s->token) ? (s->state = ACM_NEW_PIN_REQUIRED) : ACM_ACCESS_DENIED;
	snprintf(expected, sizeof expected, "%s%s", s->pin, s->token);
	if (strcmp(passcode, expected))
		return ACM_ACCESS_DENIED;
	return s->next[0] ? (s->state = ACM_NEXT_CODE_REQUIRED) : ACM_OK;
}

int SD_ClientCheck(int handle, const char *passcode, const char *user, long client_addr)
{
	return SD_Check(handle, passcode, user);
}

int SD_Next(int handle, const char *next)
{
	session *s = get(handle);
	if (!s)
		return ACE_ERR_INVALID_HANDLE;
	if (!next || !next[0])
		return ACE_UNDEFINED_NEXT_PASSCODE;
	return s->state == ACM_NEXT_CODE_REQUIRED && !strcmp(next, s->next) ? ACM_OK : ACM_ACCESS_DENIED;
}

/* The PIN rules, and a PIN the system offers (digits, PIN_MIN long). */
int AceGetPinParams(int handle, SD_PIN *pin)
{
	session *s = get(handle);
	if (!s)
		return ACE_ERR_INVALID_HANDLE;
	if (!s->system[0]) {
		srand((unsigned)(handle * 7919 + (long)&pin));
		for (int i = 0; i < PIN_MIN; i++)
			s->system[i] = '0' + rand() % 10;
	}
	memset(pin, 0, sizeof *pin);
	pin->min = PIN_MIN;
	pin->max = PIN_MAX;
	pin->selectable = 1;
	strcpy(pin->system, s->system);
	return ACM_OK;
}

/* Sets the user's new PIN (digits, PIN_MIN to PIN_MAX long) in the users file. */
int SD_Pin(int handle, const char *pin)
{
	session *s = get(handle);
	char path[4096], tmp[4200], line[256], name[64];
	size_t length = pin ? strlen(pin) : 0;
	if (!s)
		return ACE_ERR_INVALID_HANDLE;
	if (!pin)
		return ACE_INVALID_ARG;
	if (s->state != ACM_NEW_PIN_REQUIRED || length < PIN_MIN || length > PIN_MAX || strspn(pin, "0123456789") != length)
		return ACM_NEW_PIN_REJECTED;
	users_path(path, sizeof path);
	snprintf(tmp, sizeof tmp, "%s.new", path);
	FILE *in = fopen(path, "r"), *out = fopen(tmp, "w");
	if (!in || !out)
		return ACM_NO_SERVER;
	while (fgets(line, sizeof line, in))
		if (line[0] != '#' && sscanf(line, "%63s", name) == 1 && !strcmp(name, s->user))
			fprintf(out, "%s %s %s %s\n", s->user, pin, s->token, s->next);
		else
			fputs(line, out);
	fclose(in);
	fclose(out);
	rename(tmp, path);
	s->state = 0;
	return ACM_NEW_PIN_ACCEPTED;
}

int SD_Close(int handle)
{
	session *s = get(handle);
	if (!s)
		return ACE_ERR_INVALID_HANDLE;
	s->used = 0;
	return ACM_OK;
}
