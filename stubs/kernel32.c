/* Stand-in for Windows' kernel32.dll under Mono on Linux: only CreateHardLink, which the launcher's Link() calls.
   Mono passes its CharSet.Unicode strings as UTF-16; they become UTF-8 and a real hard link is made with link(2).
   Nonzero on success; zero on failure with errno set, which Marshal.GetLastWin32Error() reads. */
#include <iconv.h>
#include <unistd.h>

static int Utf8(const unsigned short *in, char *out, size_t size)
{
    size_t length = 0;
    while (in[length]) length++;
    length *= 2;
    size--;
    char *from = (char *)in;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    size_t result = iconv(cd, &from, &length, &out, &size);
    iconv_close(cd);
    *out = 0;
    return result != (size_t)-1;
}

int CreateHardLink(const unsigned short *target, const unsigned short *source, void *security)
{
    char to[4096], from[4096];
    return Utf8(target, to, sizeof to) && Utf8(source, from, sizeof from) && link(from, to) == 0;
}
