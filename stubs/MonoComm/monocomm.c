/*
 * monocomm.c - stand-in for MonoComm.dll, the driver of the K-line adapter (USB-KL / RS232-KL).
 * It provides the imports of MonoComm.cs that the build calls: McConstruct, McDestruct, McFree,
 * the message level and settings calls, and the McVag*, McVagIso* and McIso* services. The older
 * top-level imports (McConnect, McDisconnect, McIdle, McGetMaxIdleInterval, McGetDescriptions,
 * McGetFaults, McClearFaults, McGetBasicSettings, McGetBasicSettingsVar, McTestActuator,
 * McAllocate) are left out: nothing in the build calls them. It keeps the settings and the
 * message level, sends messages to the handler given to McConstruct, opens the port, runs the
 * KW1281 / KW2000 / ISO session with one unit of the simulated car (vehicle.c, whose header
 * describes the car) and copies the unit's answers into memory that the caller releases with
 * McFree.
 */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#include "monocomm.h"

typedef void (*McMessageHandler)(void *contextPtr, const char *message);

#define SESSION_NONE   0
#define SESSION_KW1281 1
#define SESSION_KW2000 2
#define SESSION_TIMEOUT 60.0

static void *messageContext;
static McMessageHandler messageHandler;
static uint32_t messageLevel = MC_LEVEL_ERROR;
#define DEFAULT_SETTINGS { { 50, 20, 3, 3, 0xF1 }, { 1000, 60, 3, 3, 3 }, { 1 } }
static McSettings settings = DEFAULT_SETTINGS;

static int session = SESSION_NONE;
static uint8_t sessionAddress;
static double lastRequest;
static uint8_t blockCounter;

static const char *const levelNames[] = { "", "Error", "Warning", "Log0", "Log1", "Log2" };

static void McMessage(unsigned level, const char *format, ...)
{
    char text[512];
    int length;
    va_list args;
    if (messageHandler == NULL || level > messageLevel)
        return;
    length = snprintf(text, sizeof(text), "MonoComm %s: ", levelNames[level]);
    va_start(args, format);
    length += vsnprintf(text + length, sizeof(text) - length - 2, format, args);
    va_end(args);
    if (length > (int)sizeof(text) - 3)
        length = sizeof(text) - 3;
    /* The log window takes whole lines. */
    strcpy(text + length, "\r\n");
    messageHandler(messageContext, text);
}

/* Log2: the bytes of a simulated block, KW1281 (length, counter, title, data, 0x03) or KW2000
   (format, target, source, service, data, checksum). */
static void Block(const char *direction, uint8_t title, const uint8_t *data, int count)
{
    char text[256];
    int length = 0, i;
    uint8_t sum;
    if (messageHandler == NULL || messageLevel < MC_LEVEL_LOG2)
        return;
    if (session == SESSION_KW2000)
    {
        uint8_t target = direction[0] == 'T' ? sessionAddress : settings.iso.scannerAddress;
        uint8_t source = direction[0] == 'T' ? settings.iso.scannerAddress : sessionAddress;
        sum = (uint8_t)(0x80 + count + 1 + target + source + title);
        length += snprintf(text + length, sizeof(text) - length, "%02X %02X %02X %02X",
            0x80 + count + 1, target, source, title);
        for (i = 0; i < count && length < 200; i++)
        {
            sum += data[i];
            length += snprintf(text + length, sizeof(text) - length, " %02X", data[i]);
        }
        snprintf(text + length, sizeof(text) - length, " %02X", sum);
    }
    else
    {
        length += snprintf(text + length, sizeof(text) - length, "%02X %02X %02X",
            count + 3, blockCounter++, title);
        for (i = 0; i < count && length < 200; i++)
            length += snprintf(text + length, sizeof(text) - length, " %02X", data[i]);
        snprintf(text + length, sizeof(text) - length, " 03");
    }
    McMessage(MC_LEVEL_LOG2, "%s %s", direction, text);
}

static uint32_t Result(const char *service, uint32_t status)
{
    if (status == MC_OK)
        McMessage(MC_LEVEL_LOG1, "%s: ok", service);
    else if (status < MC_NOT_AVAILABLE)
        /* A failed connect is expected while the program tries baud rates and init types. */
        McMessage(strstr(service, "connect") || strstr(service, "start") ? MC_LEVEL_WARNING : MC_LEVEL_ERROR,
            "%s: link error 0x%02X", service, status);
    else
        McMessage(MC_LEVEL_LOG1, "%s: refused 0x%03X", service, status);
    return status;
}

static double Now(void)
{
    return VehicleTime();
}

/* A request needs an open session of the given kind; a unit left alone too long has dropped it. */
static uint32_t Request(int kind, const char *service, uint8_t title, const uint8_t *data, int count)
{
    double now;
    if (session != kind)
        return Result(service, MC_NOT_CONNECTED);
    now = Now();
    if (now - lastRequest > SESSION_TIMEOUT)
    {
        McMessage(MC_LEVEL_LOG0, "Session with %02X lost", sessionAddress);
        VehicleSessionEnd(sessionAddress);
        session = SESSION_NONE;
        return Result(service, MC_SESSION_LOST);
    }
    lastRequest = now;
    Block("TX", title, data, count);
    return MC_OK;
}

static int PortValid(const char *portName)
{
    const char *p = portName;
    int number = 0;
    if (p == NULL)
        return 0;
    if (strncmp(p, "\\\\.\\", 4) == 0)
        p += 4;
    if (strncmp(p, "COM", 3) != 0 || p[3] == 0)
        return 0;
    for (p += 3; *p; p++)
    {
        if (*p < '0' || *p > '9')
            return 0;
        number = number * 10 + (*p - '0');
        if (number > 255)
            return 0;
    }
    return number >= 1;
}

static void CloseSession(void)
{
    if (session != SESSION_NONE)
    {
        McMessage(MC_LEVEL_LOG0, "Session with %02X closed", sessionAddress);
        VehicleSessionEnd(sessionAddress);
        session = SESSION_NONE;
    }
}

static void OpenSession(int kind, uint8_t address)
{
    session = kind;
    sessionAddress = address;
    lastRequest = Now();
    blockCounter = 1;
}

static char **CopyStrings(const McStrings *strings)
{
    char **array = malloc((strings->count + 1) * sizeof(char *));
    int i;
    for (i = 0; i < strings->count; i++)
        array[i] = strdup(strings->text[i]);
    array[strings->count] = NULL;
    return array;
}

/* A copy that the caller releases with McFree; an empty answer is still a block. */
static void *CopyBlock(const void *data, size_t size)
{
    void *copy = malloc(size + 1);
    memcpy(copy, data, size);
    return copy;
}

/* The zones and their texts in one block, so one McFree releases both. */
static McZone *CopyZones(const McZones *zones)
{
    size_t size = zones->count * sizeof(McZone);
    char *block = malloc(size + zones->count * MC_MAX_TEXT + 1);
    McZone *copy = (McZone *)block;
    int i;
    for (i = 0; i < zones->count; i++)
    {
        copy[i] = zones->zone[i];
        if (zones->zone[i].string != NULL)
        {
            char *text = block + size + i * MC_MAX_TEXT;
            memcpy(text, zones->text[i], MC_MAX_TEXT);
            copy[i].string = text;
        }
    }
    return copy;
}

static uint32_t ZonesResult(const char *service, uint32_t status, McZones *zones, uint32_t *count, McZone **zonesPtr)
{
    if (status == MC_OK)
    {
        *count = zones->count;
        *zonesPtr = CopyZones(zones);
    }
    return Result(service, status);
}

/* On success the count and a copy of the n items; a refused answer leaves the zeroed outputs. */
static void *CopyAnswer(uint32_t status, const void *data, int n, size_t size, uint32_t *count)
{
    if (status != MC_OK)
        return NULL;
    *count = n;
    return CopyBlock(data, n * size);
}

/* ---- General ------------------------------------------------------------------------------- */

void McFree(void *buffer)
{
    free(buffer);
}

uint32_t McConstruct(void *contextPtr, McMessageHandler handler)
{
    messageContext = contextPtr;
    messageHandler = handler;
    messageLevel = MC_LEVEL_ERROR;
    settings = (McSettings)DEFAULT_SETTINGS;
    session = SESSION_NONE;
    VehicleReset();
    McMessage(MC_LEVEL_LOG0, "Adapter driver started");
    return MC_OK;
}

void McDestruct(void)
{
    CloseSession();
    McMessage(MC_LEVEL_LOG0, "Adapter driver stopped");
    messageHandler = NULL;
    messageContext = NULL;
}

uint32_t McSetMessagesLevel(uint32_t level)
{
    if (level > MC_LEVEL_LOG2)
        return MC_INVALID_CONFIGURATION;
    messageLevel = level;
    return MC_OK;
}

uint32_t McGetMessagesLevel(void)
{
    return messageLevel;
}

uint32_t McGetSettings(McSettings *result)
{
    *result = settings;
    return MC_OK;
}

uint32_t McSetSettings(const McSettings *value)
{
    settings = *value;
    McMessage(MC_LEVEL_LOG0, "Settings: KW1281 timeout %u ms, KW2000 block timeout %u ms, scanner %02X, DTR %s",
        settings.vag.timeout, settings.iso.blockTimeout, settings.iso.scannerAddress,
        settings.port.enableDtr ? "on" : "off");
    return MC_OK;
}

/* ---- KW1281 -------------------------------------------------------------------------------- */

uint32_t McVagConnect(const char *portName, uint32_t baudRate, uint8_t address, char ***descriptionsPtr,
    uint32_t *blockCharTime)
{
    uint32_t status = MC_NO_ANSWER, attempt;
    McStrings strings;
    *descriptionsPtr = NULL;
    *blockCharTime = 0;
    CloseSession();
    if (!PortValid(portName))
        return Result("Open port", MC_NOT_CONNECTED);
    McMessage(MC_LEVEL_LOG0, "KW1281 5-baud init of %02X at %u baud on %s", address, baudRate, portName);
    for (attempt = 1; attempt <= settings.vag.connectAttemptCount; attempt++)
    {
        status = VehicleKw1281Init(address, baudRate);
        if (status != MC_NO_ANSWER)
            break;
        McMessage(MC_LEVEL_WARNING, "No answer from %02X, attempt %u of %u", address, attempt,
            settings.vag.connectAttemptCount);
    }
    if (status != MC_OK)
        return Result("KW1281 connect", status);
    OpenSession(SESSION_KW1281, address);
    VehicleDescriptions(address, &strings);
    *descriptionsPtr = CopyStrings(&strings);
    *blockCharTime = settings.vag.timeout;
    return Result("KW1281 connect", MC_OK);
}

uint32_t McVagDisconnect(void)
{
    if (session != SESSION_KW1281)
        return MC_NOT_CONNECTED;
    Block("TX", 0x06, NULL, 0);
    CloseSession();
    return MC_OK;
}

uint32_t McVagIdle(void)
{
    uint32_t status = Request(SESSION_KW1281, "Idle", 0x09, NULL, 0);
    return status != MC_OK ? status : Result("Idle", VehicleIdle(sessionAddress));
}

uint32_t McVagGetDescriptions(char ***descriptionsPtr)
{
    McStrings strings;
    uint32_t status = Request(SESSION_KW1281, "Read identification", 0x00, NULL, 0);
    *descriptionsPtr = NULL;
    if (status != MC_OK)
        return status;
    status = VehicleDescriptions(sessionAddress, &strings);
    if (status == MC_OK)
        *descriptionsPtr = CopyStrings(&strings);
    return Result("Read identification", status);
}

uint32_t McVagGetFaults(uint32_t *count, McFault **faultsPtr)
{
    McFault faults[8];
    int n = 0;
    uint32_t status = Request(SESSION_KW1281, "Read faults", 0x07, NULL, 0);
    *count = 0;
    *faultsPtr = NULL;
    if (status != MC_OK)
        return status;
    status = VehicleFaults(sessionAddress, faults, &n);
    *faultsPtr = CopyAnswer(status, faults, n, sizeof(McFault), count);
    return Result("Read faults", status);
}

uint32_t McVagClearFaults(void)
{
    uint32_t status = Request(SESSION_KW1281, "Clear faults", 0x05, NULL, 0);
    return status != MC_OK ? status : Result("Clear faults", VehicleClearFaults(sessionAddress));
}

uint32_t McVagClearAdaptions(uint32_t workshopCode)
{
    uint8_t data[2] = { (uint8_t)(workshopCode >> 8), (uint8_t)workshopCode };
    uint32_t status = Request(SESSION_KW1281, "Clear adaptions", 0x21, data, 2);
    return status != MC_OK ? status : Result("Clear adaptions", VehicleClearAdaptions(sessionAddress, workshopCode));
}

uint32_t McVagSetCoding(uint32_t workshopCode, uint16_t coding, char ***descriptionsPtr)
{
    uint8_t data[4] = { (uint8_t)(coding >> 8), (uint8_t)coding, (uint8_t)(workshopCode >> 8), (uint8_t)workshopCode };
    McStrings strings;
    uint32_t status = Request(SESSION_KW1281, "Coding", 0x10, data, 4);
    *descriptionsPtr = NULL;
    if (status != MC_OK)
        return status;
    status = VehicleSetCoding(sessionAddress, workshopCode, coding);
    if (status == MC_OK)
    {
        VehicleDescriptions(sessionAddress, &strings);
        *descriptionsPtr = CopyStrings(&strings);
    }
    return Result("Coding", status);
}

uint32_t McVagLogin(uint32_t workshopCode, uint16_t passCode)
{
    uint8_t data[2] = { (uint8_t)(passCode >> 8), (uint8_t)passCode };
    uint32_t status = Request(SESSION_KW1281, "Login", 0x2B, data, 2);
    return status != MC_OK ? status : Result("Login", VehicleLogin(sessionAddress, workshopCode, passCode));
}

uint32_t McVagGetGroupMeasurements(uint32_t mode, uint8_t group, uint32_t *count, McZone **zonesPtr)
{
    McZones zones;
    uint32_t status = Request(SESSION_KW1281, "Read group", mode ? 0x28 : 0x29, &group, 1);
    *count = 0;
    *zonesPtr = NULL;
    if (status != MC_OK)
        return status;
    status = VehicleGroup(sessionAddress, mode, group, &zones);
    return ZonesResult("Read group", status, &zones, count, zonesPtr);
}

uint32_t McVagCloseGroupMeasurements(uint8_t group)
{
    uint32_t status = Request(SESSION_KW1281, "Close group", 0x09, &group, 1);
    return status != MC_OK ? status : Result("Close group", MC_OK);
}

uint32_t McVagGetMeasurement(uint8_t zone, uint16_t *value)
{
    uint32_t status = Request(SESSION_KW1281, "Read zone", 0x29, &zone, 1);
    *value = 0;
    return status != MC_OK ? status : Result("Read zone", VehicleMeasurement(sessionAddress, zone, value));
}

uint32_t McVagGetMeasurements(uint32_t mode, uint32_t *count, uint8_t **zonesPtr)
{
    uint8_t bytes[16];
    int n = 0;
    uint32_t status = Request(SESSION_KW1281, "Read basic settings", 0x28, NULL, 0);
    *count = 0;
    *zonesPtr = NULL;
    if (status != MC_OK)
        return status;
    status = VehicleBasicSettings(sessionAddress, mode, bytes, &n);
    if (status == MC_OK)
        Block("RX", 0xF4, bytes, n);
    *zonesPtr = CopyAnswer(status, bytes, n, 1, count);
    return Result("Read basic settings", status);
}

uint32_t McVagTestActuator(uint16_t *actuatorCode)
{
    uint32_t status = Request(SESSION_KW1281, "Actuator test", 0x04, NULL, 0);
    *actuatorCode = 0;
    return status != MC_OK ? status : Result("Actuator test", VehicleActuator(sessionAddress, actuatorCode));
}

static uint32_t Adaption(int action, uint32_t workshopCode, uint8_t channel, uint16_t newValue, uint16_t *value,
    uint32_t *count, McZone **zonesPtr)
{
    static const char *const names[] = { "Read adaption", "Test adaption", "Save adaption" };
    static const uint8_t titles[] = { 0x21, 0x22, 0x2A };
    uint8_t data[3] = { channel, (uint8_t)(newValue >> 8), (uint8_t)newValue };
    McZones zones;
    uint32_t status = Request(SESSION_KW1281, names[action], titles[action], data, action ? 3 : 1);
    *value = 0;
    *count = 0;
    *zonesPtr = NULL;
    if (status != MC_OK)
        return status;
    status = VehicleAdaption(sessionAddress, action, workshopCode, channel, newValue, value, &zones);
    return ZonesResult(names[action], status, &zones, count, zonesPtr);
}

uint32_t McVagGetGroupAdaption(uint8_t channel, uint16_t *value, uint32_t *count, McZone **zonesPtr)
{
    return Adaption(MC_ADAPTION_GET, 0, channel, 0, value, count, zonesPtr);
}

uint32_t McVagTestGroupAdaption(uint8_t channel, uint16_t newValue, uint16_t *value, uint32_t *count, McZone **zonesPtr)
{
    return Adaption(MC_ADAPTION_TEST, 0, channel, newValue, value, count, zonesPtr);
}

uint32_t McVagSaveGroupAdaption(uint32_t workshopCode, uint8_t channel, uint16_t newValue, uint16_t *value,
    uint32_t *count, McZone **zonesPtr)
{
    return Adaption(MC_ADAPTION_SAVE, workshopCode, channel, newValue, value, count, zonesPtr);
}

static uint32_t Memory(int kind, uint16_t address, uint8_t count, uint8_t *checksum, uint8_t *data)
{
    static const char *const names[] = { "Read RAM", "Read EPROM", "Read EEPROM" };
    static const uint8_t titles[] = { 0x01, 0x03, 0x19 };
    uint8_t request[3] = { count, (uint8_t)(address >> 8), (uint8_t)address };
    uint32_t status = Request(SESSION_KW1281, names[kind], titles[kind], request, 3);
    int i;
    *checksum = 0;
    if (status != MC_OK)
        return status;
    status = VehicleMemory(sessionAddress, kind, address, count, data);
    if (status == MC_OK)
    {
        for (i = 0; i < count; i++)
            *checksum += data[i];
        Block("RX", (uint8_t)(titles[kind] + 0xFC), data, count);
    }
    return Result(names[kind], status);
}

uint32_t McVagGetRamData(uint16_t address, uint8_t count, uint8_t *checksum, uint8_t *data)
{
    return Memory(MC_RAM, address, count, checksum, data);
}

uint32_t McVagGetEpromData(uint16_t address, uint8_t count, uint8_t *checksum, uint8_t *data)
{
    return Memory(MC_EPROM, address, count, checksum, data);
}

uint32_t McVagGetEepromData(uint16_t address, uint8_t count, uint8_t *checksum, uint8_t *data)
{
    return Memory(MC_EEPROM, address, count, checksum, data);
}

/* ---- KW2000 / ISO -------------------------------------------------------------------------- */

static uint32_t StartCommunication(const char *portName, uint32_t type, uint8_t address, uint32_t *blockCharTime)
{
    uint32_t status = MC_NO_ANSWER, attempt;
    *blockCharTime = 0;
    CloseSession();
    if (!PortValid(portName))
        return Result("Open port", MC_NOT_CONNECTED);
    McMessage(MC_LEVEL_LOG0, "KW2000 %s init of %02X on %s", type ? "fast" : "5-baud", address, portName);
    for (attempt = 1; attempt <= settings.iso.connectAttemptCount; attempt++)
    {
        status = VehicleKw2000Init(address, type != 0);
        if (status != MC_NO_ANSWER)
            break;
        McMessage(MC_LEVEL_WARNING, "No answer from %02X, attempt %u of %u", address, attempt,
            settings.iso.connectAttemptCount);
    }
    if (status != MC_OK)
        return Result("KW2000 start communication", status);
    OpenSession(SESSION_KW2000, address);
    *blockCharTime = 2000;
    return Result("KW2000 start communication", MC_OK);
}

uint32_t McIsoStartCommunication(const char *portName, uint32_t type, uint8_t address, uint32_t *blockCharTime)
{
    return StartCommunication(portName, type, address, blockCharTime);
}

uint32_t McVagIsoStartCommunication(const char *portName, uint32_t type, uint8_t address, uint32_t *blockCharTime)
{
    return StartCommunication(portName, type, address, blockCharTime);
}

uint32_t McIsoStopCommunication(void)
{
    if (session != SESSION_KW2000)
        return MC_NOT_CONNECTED;
    Block("TX", 0x82, NULL, 0);
    CloseSession();
    return MC_OK;
}

uint32_t McIsoTesterPresent(void)
{
    uint32_t status = Request(SESSION_KW2000, "Tester present", 0x3E, NULL, 0);
    return status != MC_OK ? status : Result("Tester present", MC_OK);
}

uint32_t McIsoClearDiagnosticInformation(void)
{
    uint32_t status = Request(SESSION_KW2000, "Clear diagnostic information", 0x04, NULL, 0);
    return status != MC_OK ? status : Result("Clear diagnostic information", VehicleObdClear(sessionAddress));
}

uint32_t McIsoReadDtc(uint32_t *count, uint16_t **codesPtr)
{
    uint16_t codes[8];
    int n = 0;
    uint32_t status = Request(SESSION_KW2000, "Read DTC", 0x03, NULL, 0);
    *count = 0;
    *codesPtr = NULL;
    if (status != MC_OK)
        return status;
    status = VehicleObdDtcs(sessionAddress, codes, &n);
    *codesPtr = CopyAnswer(status, codes, n, sizeof(uint16_t), count);
    return Result("Read DTC", status);
}

uint32_t McVagIsoReadEcuIdentificationGeneral(McIdentificationGeneral *identification)
{
    uint8_t option = 0x9B;
    uint32_t status = Request(SESSION_KW2000, "Read ECU identification", 0x1A, &option, 1);
    memset(identification, 0, sizeof(*identification));
    return status != MC_OK ? status
        : Result("Read ECU identification", VehicleIdentification(sessionAddress, identification));
}

uint32_t McVagIsoReadCapabilities(uint32_t *capabilities)
{
    uint8_t option = 0x9F;
    uint32_t status = Request(SESSION_KW2000, "Read capabilities", 0x1A, &option, 1);
    *capabilities = 0;
    return status != MC_OK ? status : Result("Read capabilities", VehicleCapabilities(sessionAddress, capabilities));
}

uint32_t McVagIsoStartDiagnosticSession(uint32_t mode)
{
    uint8_t data = (uint8_t)mode;
    uint32_t status = Request(SESSION_KW2000, "Start diagnostic session", 0x10, &data, 1);
    return status != MC_OK ? status : Result("Start diagnostic session", VehicleDiagnosticSession(sessionAddress, mode));
}

uint32_t McVagIsoStopDiagnosticSession(void)
{
    uint32_t status = Request(SESSION_KW2000, "Stop diagnostic session", 0x20, NULL, 0);
    return status != MC_OK ? status : Result("Stop diagnostic session", VehicleDiagnosticSession(sessionAddress, 0x81));
}

uint32_t McVagIsoClearDiagnosticInformationExtended(uint32_t group)
{
    uint8_t data[2] = { (uint8_t)(group >> 8), (uint8_t)group };
    uint32_t status = Request(SESSION_KW2000, "Clear diagnostic information", 0x14, data, 2);
    return status != MC_OK ? status : Result("Clear diagnostic information", VehicleClearDtcs(sessionAddress, group));
}

uint32_t McVagIsoReadDtcByStatusExtended(uint32_t dtcStatus, uint32_t group, uint32_t *count, McFault **dtcsPtr)
{
    McFault dtcs[8];
    int n = 0;
    uint8_t data[3] = { (uint8_t)dtcStatus, (uint8_t)(group >> 8), (uint8_t)group };
    uint32_t status = Request(SESSION_KW2000, "Read DTC by status", 0x18, data, 3);
    *count = 0;
    *dtcsPtr = NULL;
    if (status != MC_OK)
        return status;
    status = VehicleDtcs(sessionAddress, dtcStatus, group, dtcs, &n);
    *dtcsPtr = CopyAnswer(status, dtcs, n, sizeof(McFault), count);
    return Result("Read DTC by status", status);
}

uint32_t McVagIsoReadFreezeFrameDataByDtc(uint16_t code, uint32_t *count, McZone **zonesPtr)
{
    uint8_t data[2] = { (uint8_t)(code >> 8), (uint8_t)code };
    McZones zones;
    uint32_t status = Request(SESSION_KW2000, "Read freeze frame", 0x12, data, 2);
    *count = 0;
    *zonesPtr = NULL;
    if (status != MC_OK)
        return status;
    status = VehicleFreezeFrame(sessionAddress, code, &zones);
    return ZonesResult("Read freeze frame", status, &zones, count, zonesPtr);
}

uint32_t McVagIsoReadDataByLocalId(uint8_t localId, uint32_t *count, McZone **zonesPtr)
{
    McZones zones;
    uint32_t status = Request(SESSION_KW2000, "Read data by local id", 0x21, &localId, 1);
    *count = 0;
    *zonesPtr = NULL;
    if (status != MC_OK)
        return status;
    status = VehicleLocalId(sessionAddress, localId, &zones);
    return ZonesResult("Read data by local id", status, &zones, count, zonesPtr);
}

uint32_t McVagIsoTestActuator(uint32_t option)
{
    uint8_t data = (uint8_t)option;
    uint32_t status = Request(SESSION_KW2000, "Actuator test", 0x30, &data, 1);
    return status != MC_OK ? status : Result("Actuator test", VehicleIsoActuator(sessionAddress, option));
}

uint32_t McVagIsoReadActuatorData(uint32_t *count, McZone **zonesPtr)
{
    McZones zones;
    uint32_t status = Request(SESSION_KW2000, "Read actuator data", 0x21, NULL, 0);
    *count = 0;
    *zonesPtr = NULL;
    if (status != MC_OK)
        return status;
    status = VehicleIsoActuatorData(sessionAddress, &zones);
    return ZonesResult("Read actuator data", status, &zones, count, zonesPtr);
}
