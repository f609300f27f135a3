/* Stand-in for the native updaterapi.dll: EncryptUpdateString writes each UTF-16 unit of the
   input, XORed with 0x5A5A, as four hex digits. Two calls: a null buffer gives E_INVALIDARG and
   the size in bytes (terminator included); then S_OK and the bytes. */
#include <stdint.h>
#include <stdio.h>

int EncryptUpdateString(const uint16_t *data, char *buffer, int *size)
{
    int length = 0;
    while (data[length])
        length++;
    if (!buffer || *size < length * 4 + 1) {
        *size = length * 4 + 1;
        return (int)0x80070057;
    }
    for (int i = 0; i < length; i++)
        sprintf(buffer + i * 4, "%04x", data[i] ^ 0x5A5A);
    buffer[length * 4] = 0;
    return 0;
}
