/*
 * Stand-in for the Win32 networking API (mpr.dll), which Linux does not have. It keeps a table of
 * the shares it has connected instead of reaching a server:
 *   - a remote name that is not \\server\share gives ERROR_BAD_NET_NAME (67);
 *   - a share on a server that another user name already holds gives
 *     ERROR_SESSION_CREDENTIAL_CONFLICT (1219);
 *   - otherwise the share is recorded and the call gives NO_ERROR (0);
 *   - cancelling a name that is not connected gives ERROR_NOT_CONNECTED (2250); otherwise it is
 *     removed and the call gives 0.
 * Strings arrive as UTF-16. Built with gcc by ObsaLin's build and copied beside the program as
 * mpr.dll.
 */
#include <stdint.h>
#include <string.h>

#define NO_ERROR 0
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_BAD_NET_NAME 67
#define ERROR_SESSION_CREDENTIAL_CONFLICT 1219
#define ERROR_NOT_CONNECTED 2250
#define MAX_SHARES 64
#define MAX_NAME 260

typedef struct
{
	int scope;
	int type;
	int display_type;
	int usage;
	const uint16_t *local_name;
	const uint16_t *remote_name;
	const uint16_t *comment;
	const uint16_t *provider;
} NET_RESOURCE;

typedef struct
{
	int used;
	uint16_t remote[MAX_NAME];
	uint16_t user[MAX_NAME];
} SHARE;

static SHARE shares[MAX_SHARES];

static uint16_t lower(uint16_t c)
{
	return c >= 'A' && c <= 'Z' ? (uint16_t)(c + 32) : c;
}

/* Compares the first n characters (all when n < 0) ignoring ASCII case. */
static int same(const uint16_t *a, const uint16_t *b, int n)
{
	for (int i = 0; n < 0 || i < n; i++)
	{
		if (lower(a[i]) != lower(b[i]))
			return 0;
		if (a[i] == 0)
			return 1;
	}
	return 1;
}

static void copy(uint16_t *to, const uint16_t *from)
{
	int i = 0;
	for (; from && from[i] && i < MAX_NAME - 1; i++)
		to[i] = from[i];
	to[i] = 0;
}

/* The length of "\\server\" in a \\server\share name, or 0 when the name has another form. */
static int server_prefix(const uint16_t *name)
{
	if (!name || name[0] != '\\' || name[1] != '\\')
		return 0;
	int i = 2;
	while (name[i] && name[i] != '\\')
		i++;
	if (i == 2 || name[i] != '\\' || name[i + 1] == 0)
		return 0;
	for (int j = i + 1; name[j]; j++)
		if (name[j] == '\\' || j >= MAX_NAME - 1)
			return 0;
	return i + 1;
}

static SHARE *find(const uint16_t *remote)
{
	for (int i = 0; i < MAX_SHARES; i++)
		if (shares[i].used && same(shares[i].remote, remote, -1))
			return &shares[i];
	return 0;
}

int WNetAddConnection2(const NET_RESOURCE *resource, const uint16_t *password, const uint16_t *user_name, int flags)
{
	const uint16_t *remote = resource ? resource->remote_name : 0;
	uint16_t user[MAX_NAME];
	int prefix = server_prefix(remote);
	(void)password;
	(void)flags;
	if (prefix == 0)
		return ERROR_BAD_NET_NAME;
	copy(user, user_name);

	for (int i = 0; i < MAX_SHARES; i++)
		if (shares[i].used && same(shares[i].remote, remote, prefix) && !same(shares[i].user, user, -1))
			return ERROR_SESSION_CREDENTIAL_CONFLICT;

	if (find(remote))
		return NO_ERROR;
	for (int i = 0; i < MAX_SHARES; i++)
		if (!shares[i].used)
		{
			shares[i].used = 1;
			copy(shares[i].remote, remote);
			copy(shares[i].user, user);
			return NO_ERROR;
		}
	return ERROR_NOT_ENOUGH_MEMORY;
}

int WNetCancelConnection2(const uint16_t *name, int flags, int force)
{
	SHARE *share = name ? find(name) : 0;
	(void)flags;
	(void)force;
	if (!share)
		return ERROR_NOT_CONNECTED;
	share->used = 0;
	return NO_ERROR;
}
