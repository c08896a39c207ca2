/*
 * monocomm.h - stand-in for MonoComm.dll (the K-line adapter driver): the types shared by the
 * adapter (monocomm.c) and the simulated car (vehicle.c). The layouts match the structures
 * declared in src/MonoComm.cs.
 */
#ifndef MONOCOMM_H
#define MONOCOMM_H

#include <stdint.h>

/* Status values (MonoComm.Status): 0 success, 1..0xFF link failure, 0x100 and up the unit
   refused or has no such data. */
#define MC_OK                   0x000
#define MC_NO_ANSWER            0x001
#define MC_INVALID_CHECKSUM     0x002
#define MC_USE_KWP2000          0x003
#define MC_NOT_CONNECTED        0x007
#define MC_SESSION_LOST         0x008
#define MC_INVALID_CONFIGURATION 0x009
#define MC_NOT_AVAILABLE        0x100
#define MC_REJECTED             0x110
#define MC_BUSY                 0x121
#define MC_ACCESS_DENIED        0x133

/* Message levels (MonoComm.MessageLevel). */
#define MC_LEVEL_NONE    0
#define MC_LEVEL_ERROR   1
#define MC_LEVEL_WARNING 2
#define MC_LEVEL_LOG0    3
#define MC_LEVEL_LOG1    4
#define MC_LEVEL_LOG2    5

/* MonoComm.Vag.Fault and MonoComm.Vag.Iso.Dtc (Pack=1, Size=8; bool is a 4-byte BOOL). */
typedef struct
{
    int32_t sporadic;
    uint16_t code;
    uint8_t subCode;
    uint8_t reserved;
} McFault;

/* MonoComm.Vag.Zone. */
typedef struct
{
    uint8_t type;
    int32_t value;
    const char *string;
} McZone;

/* MonoComm.Vag.Iso.IdentificationGeneral. */
typedef struct
{
    char partNumber[16];
    char partName[32];
    uint32_t coding;
    uint32_t workshopCode;
    uint32_t importerCode;
} McIdentificationGeneral;

/* MonoComm.Settings. */
typedef struct
{
    struct
    {
        uint32_t blockTimeout;
        uint32_t byteTimeout;
        uint32_t connectAttemptCount;
        uint32_t serviceAttemptCount;
        uint8_t scannerAddress;
    } iso;
    struct
    {
        uint32_t timeout;
        uint32_t breakTimeout;
        uint32_t connectAttemptCount;
        uint32_t blockAttemptCount;
        uint32_t breakAttemptCount;
    } vag;
    struct
    {
        int32_t enableDtr;
    } port;
} McSettings;

/* A unit's answer before the adapter copies it out: zones, strings or bytes. */
#define MC_MAX_ZONES 8
#define MC_MAX_TEXT 40
typedef struct
{
    int count;
    McZone zone[MC_MAX_ZONES];
    char text[MC_MAX_ZONES][MC_MAX_TEXT];
} McZones;

typedef struct
{
    int count;
    char text[8][MC_MAX_TEXT];
} McStrings;

/* Memory kinds of the KW1281 memory reads. */
#define MC_RAM    0
#define MC_EPROM  1
#define MC_EEPROM 2

/* vehicle.c: the car. Each function answers for the unit at address; the status is returned. */
void VehicleReset(void);
double VehicleTime(void);

uint32_t VehicleKw1281Init(uint8_t address, uint32_t baudRate);
uint32_t VehicleKw2000Init(uint8_t address, int fast);
void VehicleSessionEnd(uint8_t address);

uint32_t VehicleDescriptions(uint8_t address, McStrings *strings);
uint32_t VehicleIdle(uint8_t address);
uint32_t VehicleFaults(uint8_t address, McFault *faults, int *count);
uint32_t VehicleClearFaults(uint8_t address);
uint32_t VehicleClearAdaptions(uint8_t address, uint32_t workshopCode);
uint32_t VehicleSetCoding(uint8_t address, uint32_t workshopCode, uint16_t coding);
uint32_t VehicleLogin(uint8_t address, uint32_t workshopCode, uint16_t passCode);
uint32_t VehicleGroup(uint8_t address, uint32_t mode, uint8_t group, McZones *zones);
uint32_t VehicleMeasurement(uint8_t address, uint8_t zone, uint16_t *value);
uint32_t VehicleBasicSettings(uint8_t address, uint32_t mode, uint8_t *bytes, int *count);
uint32_t VehicleActuator(uint8_t address, uint16_t *code);
uint32_t VehicleAdaption(uint8_t address, int action, uint32_t workshopCode, uint8_t channel,
    uint16_t newValue, uint16_t *value, McZones *zones);
uint32_t VehicleMemory(uint8_t address, int kind, uint16_t start, int count, uint8_t *data);

uint32_t VehicleIdentification(uint8_t address, McIdentificationGeneral *identification);
uint32_t VehicleCapabilities(uint8_t address, uint32_t *capabilities);
uint32_t VehicleDiagnosticSession(uint8_t address, uint32_t mode);
uint32_t VehicleDtcs(uint8_t address, uint32_t status, uint32_t group, McFault *dtcs, int *count);
uint32_t VehicleClearDtcs(uint8_t address, uint32_t group);
uint32_t VehicleFreezeFrame(uint8_t address, uint16_t code, McZones *zones);
uint32_t VehicleLocalId(uint8_t address, uint8_t localId, McZones *zones);
uint32_t VehicleIsoActuator(uint8_t address, uint32_t option);
uint32_t VehicleIsoActuatorData(uint8_t address, McZones *zones);
uint32_t VehicleObdDtcs(uint8_t address, uint16_t *codes, int *count);
uint32_t VehicleObdClear(uint8_t address);

/* Adaption actions. */
#define MC_ADAPTION_GET  0
#define MC_ADAPTION_TEST 1
#define MC_ADAPTION_SAVE 2

#endif
