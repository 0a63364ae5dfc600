/* Stand-in for AGC.dll, the direct link to the AX500 gates (AGCWrapper): it keeps the callback given by
   InitCommuncation (spelt as the DLL exports it), answers each SetConnection with the gate's status OK and each
   SendData/SendDataIP with the gate's data (a text message: the data sent), through that callback. */
#include <stdio.h>
#include <string.h>

typedef int (*Callback)(int gate, int reader, const char *ip, void *data, int size, int type);
enum { TextMessage = 0x20, GateStatusBin = 0x84, OK = 2 };

struct GateStatus { int tmp1, gate, reader, tmp2; char ip[64]; unsigned char bip[4]; int state; };

static Callback callback;

int InitCommuncation(int mode, void *handle, Callback cb) { callback = cb; return 0; }

int CloseCommuncation(int mode) { callback = NULL; return 0; }

int SetConnection(int gate, int reader, const char *ip)
{
    struct GateStatus s = { 0, gate, reader, 0, "", { 0 }, OK };
    snprintf(s.ip, sizeof s.ip, "%s", ip);
    sscanf(ip, "%hhu.%hhu.%hhu.%hhu", &s.bip[0], &s.bip[1], &s.bip[2], &s.bip[3]);
    if (callback) callback(gate, reader, ip, &s, sizeof s, GateStatusBin);
    return 0;
}

int CloseConnection(int gate, int reader, const char *ip) { return 0; }

int SendData(int gate, int reader, const char *data, int size, int type)
{
    if (callback) callback(gate, reader, "", (void *)data, strlen(data), TextMessage);
    return 0;
}

int SendDataIP(const char *ip, const char *data, int size, int type)
{
    if (callback) callback(0, 0, ip, (void *)data, strlen(data), TextMessage);
    return 0;
}

int SelectGateIP(const char *ip) { return 0; }
