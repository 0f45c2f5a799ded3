/* Stand-in for Windows' advapi32.dll where the build is not on Windows: LookupAccountSid only, answering
   for the built-in accounts that Mono's NTAccount maps. Built into libadvapi32.so beside SELLELOR.Data.dll,
   where Mono finds it for "advapi32.dll"; the error code goes out through errno (SetLastError). */
#include <errno.h>
#include <stdio.h>
#include <string.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NONE_MAPPED 1332

#define SID_TYPE_ALIAS 4
#define SID_TYPE_WELL_KNOWN_GROUP 5

struct account
{
    const char *sid;
    const char *domain;
    const char *name;
    int use;
};

static const struct account accounts[] =
{
    { "S-1-1-0", "", "Everyone", SID_TYPE_WELL_KNOWN_GROUP },
    { "S-1-5-32-544", "BUILTIN", "Administrators", SID_TYPE_ALIAS },
    { "S-1-5-32-545", "BUILTIN", "Users", SID_TYPE_ALIAS },
    { "S-1-5-32-546", "BUILTIN", "Guests", SID_TYPE_ALIAS },
};

/* sid: revision, count of sub-authorities, 6-byte big-endian authority, then each sub-authority, 4 bytes little-endian. */
int LookupAccountSid(const char *system_name, const unsigned char *sid, char *name, unsigned int *name_size,
                     char *domain, unsigned int *domain_size, int *use)
{
    char text[256];
    unsigned long long authority = 0;
    const unsigned char *sub;
    size_t i;
    int length;

    for (i = 2; i < 8; i++)
    {
        authority = (authority << 8) | sid[i];
    }
    length = sprintf(text, "S-%u-%llu", sid[0], authority);
    for (i = 0; i < sid[1] && i < 15; i++)
    {
        sub = sid + 8 + 4 * i;
        length += sprintf(text + length, "-%u", sub[0] | sub[1] << 8 | sub[2] << 16 | (unsigned int)sub[3] << 24);
    }

    for (i = 0; i < sizeof(accounts) / sizeof(accounts[0]); i++)
    {
        if (strcmp(text, accounts[i].sid) == 0)
        {
            unsigned int name_needed = strlen(accounts[i].name) + 1;
            unsigned int domain_needed = strlen(accounts[i].domain) + 1;
            if (*name_size < name_needed || *domain_size < domain_needed)
            {
                *name_size = name_needed;
                *domain_size = domain_needed;
                errno = ERROR_INSUFFICIENT_BUFFER;
                return 0;
            }
            strcpy(name, accounts[i].name);
            strcpy(domain, accounts[i].domain);
            *name_size = name_needed - 1;
            *domain_size = domain_needed - 1;
            *use = accounts[i].use;
            return 1;
        }
    }
    errno = ERROR_NONE_MAPPED;
    return 0;
}
