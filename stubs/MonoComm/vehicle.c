/*
 * vehicle.c - stand-in for the car behind the K-line adapter that MonoComm.dll drives: the
 * control units, their state, and the answers they compute from that state and the time.
 * (monocomm.c stands in for the adapter driver itself: ports, sessions, settings, messages.)
 *
 * This comment describes the car that MonoScan.xml configures. Numbers are decimal unless
 * written 0x..; fault codes are as MonoScan shows them (decimal); system codes are the hex
 * addresses of MonoScan.xml.
 *
 * THE WORLD (all units see the same car)
 *   A car on the workshop floor, engine idling and warming up. t = seconds since McConstruct
 *   (or, before any McConstruct, since the first call that reached the car).
 *     coolant temperature  = 90 - 70 exp(-t/150) degC        (20 -> 90)
 *     engine oil temp      = 90 - 70 exp(-t/300) degC
 *     gearbox oil temp     = 80 - 60 exp(-t/400) degC
 *     intake air temp      = 25 + 10 (1 - exp(-t/200)) degC
 *     outside temperature  = 12.5 + 0.5 sin(2 pi t/600) degC
 *     engine speed         = idle 850 + 250 exp(-t/120) (cold idle), +/- 15 ripple (0.7 s);
 *                            every 30 s the mechanic blips the throttle: from t mod 30 = 25 to 28
 *                            the engine runs at 3000 /min
 *     throttle angle       = 2.5 deg at idle, 18.0 deg during a blip
 *     lambda regulation    = 3.0 sin(2 pi t/1.2) %  (+/- 9.0 % during a blip)
 *     supply voltage       = 14.10 + 0.10 sin(2 pi t/7) V
 *     vehicle speed        = 0 km/h (selector lever in P); odometer 123456 km (changes only
 *                            through adaption channel 9 of the instruments)
 *     fuel level           = 45.0 l - 0.8 l/h * t (idle consumption)
 *     clock                = 10:30 + t
 *
 * ZONE TYPES (MonoComm.Vag.Zone.Type; Int is the value in units of 10^Scale Unit)
 *   Type  Meaning                 Scale Unit     Type  Meaning                  Scale Unit
 *   0     no value                  -    -       27    angle                    -1   deg
 *   1     engine speed              0    /min    36    distance                  0   km
 *   5     temperature              -1    degC    37    (0x25) string-table id: Int = ZoneString Code
 *   6     voltage                  -2    V       40    resistance               -1   Ohm
 *   7     speed                     0    km/h    136   (0x88) status, like 16
 *   16    (0x10) status bits: Int bits 8-15 = mask of valid bits, bits 0-7 = bit values
 *   19    volume                   -1    l       254   (0xFE) raw 16-bit (the actuator code)
 *   23    percent                  -1    %
 *   A zone with a non-null String is a text the unit sent (Type 0).
 *   ZoneStrings (Vag/ZoneStrings/ZoneString Code Text): 1 "Oil level OK", 2 "Oil level low",
 *   3 "Key authorized", 4 "No key".
 *
 * THE ADAPTER (monocomm.c)
 *   Port names "\\.\COMn" or "COMn" (n 1..255) open; any other name gives NotConnected (0x07).
 *   One session at a time: Vag.Connect, Vag.Iso.StartCommunication and Iso.StartCommunication
 *   close any open session first. A call that needs a session when none is open (or the wrong
 *   kind is open) gives NotConnected. A unit that hears nothing for 60 s drops its session:
 *   the next call gives EcuSessionLost (0x08).
 *   McConstruct resets the car, the settings and the message level (Error).
 *   Settings start as iso {blockTimeout 50, byteTimeout 20, connectAttemptCount 3,
 *   serviceAttemptCount 3, scannerAddress 0xF1}, vag {timeout 1000, breakTimeout 60,
 *   connectAttemptCount 3, blockAttemptCount 3, breakAttemptCount 3}, port {enableDtr 1}.
 *   Vag.Connect returns blockCharTime = vag.timeout; the KW2000/ISO StartCommunication return
 *   blockCharTime = 2000 (ms; the program idles every quarter).
 *   A unit that does not answer is tried connectAttemptCount times (each logged as Warning).
 *   Message levels: None 0, Error 1, Warning 2, Log0 3 (sessions), Log1 4 (each service),
 *   Log2 5 (the simulated block bytes); a higher value gives InvalidConfiguration.
 *
 * STATUS VALUES (MonoComm.cs; aliases share one value)
 *   0 Ok=OK=Success. Link: 0x01 BaudRateOperationOutOfRange=ReceiveNoAnswer (nothing answered),
 *   0x02 InvalidChecksum=ProtocolError (answer at a wrong baud rate: garbled sync/keywords),
 *   0x03 UseKwp2000InitComm=KeywordMismatch (KW2000 keywords in the answer at 10400 baud),
 *   0x07 NotConnected, 0x08 EcuSessionLost, 0x09 InvalidConfiguration.
 *   Unit: 0x100 NotAvailable=Error=ReadFailed (no such data), 0x110 Rejected (service or value
 *   refused), 0x121 Busy, 0x133 AccessDenied (login needed or wrong passcode, protected memory).
 *
 * HOW EACH ADDRESS ANSWERS A CONNECT
 *   Vag.Connect (KW1281, 5-baud init at the given baud rate):
 *     01, 17 answer at 9600 only; 25 at 4800 only; at any other rate: InvalidChecksum.
 *     02, 33 answer the 5-baud init at 10400 with KW2000 keywords: UseKwp2000InitComm at 10400,
 *            InvalidChecksum at other rates.
 *     03, 15 and all other addresses: BaudRateOperationOutOfRange (no answer).
 *   Vag.Iso.StartCommunication / Iso.StartCommunication (KW2000):
 *     02 Slow only, 03 Fast only, 33 Slow and Fast; the other init type: no answer (0x01).
 *     01, 17, 25: Slow gives ProtocolError (KW1281 unit), Fast no answer. Others: no answer.
 *     Iso.StopCommunication ends a KW2000 session of either kind.
 *
 * LOGIN, WORKSHOP CODE
 *   One passcode for every unit that supports Login (17, 25): 13861. Others give AccessDenied;
 *   Login on 01 gives Rejected. Login lasts until the session ends.
 *
 * UNIT 17  INSTRUMENTS  (KW1281, 9600 baud)
 *   Descriptions: "1H0919033A  ", "KOMBI+WEGFAHRSP VDO V05", "$SC:01102", "$WC:12345"
 *     (coding 01102, workshop code 12345; SetCoding(wsc, coding) takes 0..32767 (else Rejected),
 *     stores coding and wsc and returns the new descriptions; GetDescriptions reflects them).
 *   Faults (GetFaults): 771 sub 30 sporadic; 1039 sub 31; 1117 sub 27 sporadic.
 *     ClearFaults empties the memory; an empty memory reads as one fault {Code 0xFFFF, SubCode 8}.
 *   Groups (GetGroupMeasurements Normal=ReadFromRam; other groups NotAvailable; Basic: Rejected):
 *     1: [7 vehicle speed] [1 engine speed] [String "Oil pressure OK", or "Oil pressure low"
 *        below 500 /min] [String clock "hh:mm"]
 *     2: [36 odometer km] [19 fuel level] [40 fuel sender = 40.0 + 5 * (45 - level) Ohm]
 *        [5 outside temperature]
 *     3: [5 coolant temperature] [37 oil level: 1 "Oil level OK"] [5 engine oil temp]
 *        [16 warning lamps: mask 0x03; bit 0 oil pressure (engine < 500 /min), bit 1 coolant
 *        (> 105 degC)]
 *   Zones (GetMeasurement, raw ushort = the Int above): 1 vehicle speed, 2 engine speed,
 *     3 fuel level (0.1 l), 4 coolant temperature (0.1 degC); others NotAvailable.
 *   Actuators (TestActuator steps through): 1 speedometer, 2 tachometer, 3 fuel gauge,
 *     4 coolant gauge, then 0 (end; the next call starts again at 1).
 *   Adaption channels (Get/Test/SaveGroupAdaption; others NotAvailable; a value out of range
 *     gives Rejected; Test returns the value without storing it):
 *     2  service interval reset 0..1, starts 1 (service due); no zones
 *     9  mileage 0..65535 = odometer / 10; zones [36 odometer km]; Save needs Login
 *        (AccessDenied) and refuses a value below the current one (Rejected)
 *     30 fuel gauge correction 0..255, starts 128; zones [19 shown fuel level =
 *        level * (1 + (value - 128) / 1000)]
 *     ClearAdaptions(wsc): channels 2 and 30 back to 1 and 128, workshop code := wsc.
 *   Memory (GetRamData/GetEpromData/GetEepromData; checksum = sum of the bytes & 0xFF; a read
 *     past the end gives NotAvailable, a read touching a protected range AccessDenied):
 *     RAM    0x0000-0x07FF; 0x0400-0x04FF protected. 0x00 speed, 0x02 engine speed,
 *            0x04 fuel level (0.1 l), 0x06 coolant (0.1 degC) (16-bit little-endian),
 *            0x08 milliseconds since start (32-bit); other bytes (addr * 7 + 3) & 0xFF.
 *     EPROM  0x0000-0x7FFF; firmware bytes from a fixed generator, part number text at 0x7F00.
 *     EEPROM 0x0000-0x01FF; 0x00C0-0x00FF protected (immobilizer data). 0x00 coding, 0x02
 *            workshop code (16-bit LE), 0x10 odometer km (32-bit LE), 0x20 channel 2,
 *            0x21 channel 30, 0x30.. fault memory (3 bytes each: code LE, subcode | 0x80 if
 *            sporadic), 0xFF-filled elsewhere.
 *
 * UNIT 01  ENGINE  Mono Motronic 1.2.1  (KW1281, 9600 baud)
 *   Descriptions: "3A0907311  ", "MONO MOTRONIC 1.2.1 D05", "$SC:00031" (no workshop code;
 *     SetCoding, Login, ClearAdaptions, groups: Rejected; zones, adaptions: NotAvailable).
 *   Faults: 522 sub 31; 537 sub 27 sporadic. ClearFaults empties; for 2 s after ClearFaults
 *     Idle answers Busy (the unit writes its fault memory).
 *   Basic settings (GetMeasurements Basic=Body): 6 raw bytes
 *     1 engine speed / 10 (max 255)   2 coolant + 50 degC   3 lambda 128 + 4 * %
 *     4 throttle angle * 2 (0.5 deg)  5 intake air + 50 degC 6 supply voltage * 16
 *     During a throttle blip (engine > 2000 /min) it answers NotAvailable.
 *     Normal mode gives Rejected.
 *   Actuators: 1 injector, 2 idle stabilizer, 3 fuel pump relay, then 0.
 *   Memory: RAM 0x0000-0x00FF, 0x0080-0x00FF protected (special registers); 0x30-0x35 the six
 *     basic-settings bytes, 0x40.. fault memory (3 bytes each as above); others (addr * 7 + 3).
 *     EPROM and EEPROM: NotAvailable (not readable on this unit).
 *
 * UNIT 25  IMMOBILIZER  (KW1281, 4800 baud only; not in ControlUnits -> Default1281)
 *   Descriptions: "6X0953253   ", "IMMOBILIZER      D09", "$SC:00000", "$WC:12345",
 *     "VWZ7Z0W0612345" (immobilizer id). SetCoding, ClearAdaptions: Rejected.
 *   Faults: 1176 sub 27 sporadic.
 *   Groups: 1: [16 status mask 0x07: bit 0 key authorized, bit 1 transponder seen, bit 2 engine
 *     enabled; all set] [254 keys learned = 2] [1 engine speed] [37 key: 3 "Key authorized"].
 *   Zones: 1 engine speed, 2 keys learned. Actuators: none (TestActuator gives 0 at once).
 *   Adaptions: channel 21 keys learned 1..8 (starts 2); Test and Save need Login.
 *   Memory: RAM 0x0000-0x00FF (addr * 7 + 3); EPROM NotAvailable; EEPROM 0x0000-0x007F,
 *     0x0040-0x007F protected (key data), 0x00 keys learned, others 0xFF.
 *
 * UNIT 02  AUTO TRANS  (KW2000 slow init, answered at 10400)
 *   IdentificationGeneral: partNumber "01M927733", partName "AG4 Getriebe 01M", coding 2,
 *     workshopCode 12345, importerCode 444.
 *   Capabilities: all six (Syncro ClearAll GroupMeasurements ActuatorTest ReadSingle
 *     ClearSingle = 0x3F).
 *   Sessions: StartDiagnosticSession DefaultSession/ExtendedDiagnostics; TestActuator needs
 *     ExtendedDiagnostics (else Rejected); StopDiagnosticSession goes back to DefaultSession.
 *   DTCs (ReadDtcByStatusExtended TestFailed): 1792 SubCode 3, 1888 SubCode 9 sporadic; both
 *     emissions related, so EmissionsRelated (1) and AllGroups (0) both give both.
 *     ClearDiagnosticInformationExtended(AllGroups or EmissionsRelated) clears them.
 *   Freeze frames (ReadFreezeFrameDataByDtc; a code not stored gives NotAvailable):
 *     1792: [1 engine speed 2450] [7 vehicle speed 52]; 1888: [5 gearbox oil temp 118.5].
 *   Local IDs (ReadDataByLocalId; others NotAvailable):
 *     1: [1 engine speed] [7 vehicle speed] [String selected gear "P"]
 *     2: [5 gearbox oil temp] [6 supply voltage]
 *     3: [16 solenoids mask 0x07: N88 N89 N90, the running actuator's bit switching every
 *        0.5 s] [23 lock-up slip 0.0]
 *   Actuators (TestActuator Start=GetFirstOrCurrent / Next=GetNextOrFirst, ReadActuatorData):
 *     1 solenoid valve 1 (N88), 2 solenoid valve 2 (N89). Two steps each: Start selects
 *     actuator 1 (stopping any that runs); Next runs the selected actuator; the next Next stops
 *     it and selects the following one, and so on; Next on the last one ends the test (none
 *     selected: ReadActuatorData returns no zones); Next with none selected selects 1.
 *     ReadActuatorData: a selected actuator gives [254 actuator code]; a running one
 *     [254 actuator code] [6 solenoid voltage, 14.10 V / 0.00 V switching every 0.5 s]
 *     [16 output mask 0x01, bit 0 on].
 *
 * UNIT 03  ABS BRAKES  (KW2000 fast init only; not in ControlUnits -> Default2000)
 *   IdentificationGeneral: "1J0907379G", "ABS/ASR 20 IE CAN", coding 18463, workshopCode 12345,
 *     importerCode 444. Capabilities: Syncro ClearAll GroupMeasurements ActuatorTest (0x0F).
 *   DTCs: 1276 SubCode 4 sporadic; 283 SubCode 1. EmissionsRelated: Rejected (not an emissions
 *     unit); AllGroups both. Freeze frames: 1276 [7 speed 0] [6 supply voltage 13.85];
 *     283 [7 speed 31] [16 mask 0x03: bit 0 brake light, bit 1 pump running; 0x01].
 *   Local IDs: 1: wheel speeds [7 front left = 0 (sensor G47 faulty)] [7 FR] [7 RL] [7 RR]
 *     (all 0 at standstill); 2: [6 supply voltage] [16 mask 0x03: bit 0 brake light, never set;
 *     bit 1 pump, while actuator 1 runs, switching every 0.5 s].
 *   Actuators: 1 return pump (V39), 2 inlet valve FL (N101), 3 outlet valve FL (N99); steps
 *     and zones as for unit 02.
 *
 * ADDRESS 15  AIRBAGS: nothing answers.
 *
 * SYSTEM 33  OBD-II engine (ISO 14230, slow and fast init; Iso/Faults in MonoScan.xml)
 *   Iso.ReadDtc: P0101, P0130, P0420 (codes 0x0101, 0x0130, 0x0420; the two top bits are the
 *     letter P=0 C=1 B=2 U=3). Iso.ClearDiagnosticInformation empties it (ReadDtc then gives
 *     no codes). VAG services (Vag.Iso.*) on this system give Rejected.
 *   Iso.TesterPresent works on every KW2000 session.
 */

#include <math.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

#include "monocomm.h"

#define PI 3.14159265358979323846
#define PASSCODE 13861

/* ---- The world --------------------------------------------------------------------------- */

static double startTime = -1;

static double Now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

double VehicleTime(void)
{
    if (startTime < 0)
        VehicleReset();
    return Now() - startTime;
}

static int Blip(double t)
{
    double p = fmod(t, 30.0);
    return p >= 25.0 && p < 28.0;
}

static double EngineSpeed(double t)
{
    double ripple = 15.0 * sin(2 * PI * t / 0.7);
    return (Blip(t) ? 3000.0 : 850.0 + 250.0 * exp(-t / 120.0)) + ripple;
}

static double Coolant(double t) { return 90.0 - 70.0 * exp(-t / 150.0); }
static double OilTemp(double t) { return 90.0 - 70.0 * exp(-t / 300.0); }
static double GearOilTemp(double t) { return 80.0 - 60.0 * exp(-t / 400.0); }
static double IntakeAir(double t) { return 25.0 + 10.0 * (1.0 - exp(-t / 200.0)); }
static double Outside(double t) { return 12.5 + 0.5 * sin(2 * PI * t / 600.0); }
static double Throttle(double t) { return Blip(t) ? 18.0 : 2.5; }
static double Lambda(double t) { return (Blip(t) ? 9.0 : 3.0) * sin(2 * PI * t / 1.2); }
static double Voltage(double t) { return 14.10 + 0.10 * sin(2 * PI * t / 7.0); }
static double FuelLevel(double t) { return 45.0 - 0.8 * t / 3600.0; }

static int Round(double value)
{
    return (int)floor(value + 0.5);
}

/* ---- The units ----------------------------------------------------------------------------- */

typedef struct
{
    uint16_t code;
    uint8_t subCode;
    uint8_t sporadic;
    uint8_t emissions;
} Fault;

typedef struct
{
    uint8_t address;
    int baudRate;            /* KW1281 rate, 0 = not a KW1281 unit */
    int slowInit, fastInit;  /* KW2000 inits answered */
    uint32_t coding, workshopCode;
    Fault faults[4];
    int faultCount;
    int loggedIn;
    int actuator;            /* KW1281: actuators already run; KW2000: selected index, 0 none */
    int actuatorRunning;     /* KW2000: the selected actuator runs */
    uint32_t session;        /* KW2000 diagnostic session */
    double busyUntil;
    uint16_t adaption[256];
    uint32_t odometer;
    uint16_t obd[4];
    int obdCount;
} Unit;

static Unit units[6];

static Unit *Find(uint8_t address)
{
    int i;
    if (startTime < 0)
        VehicleReset();
    for (i = 0; i < sizeof(units) / sizeof(units[0]); i++)
        if (units[i].address == address)
            return &units[i];
    return NULL;
}

static void AddFault(Unit *unit, uint16_t code, uint8_t subCode, int sporadic, int emissions)
{
    Fault *fault = &unit->faults[unit->faultCount++];
    fault->code = code;
    fault->subCode = subCode;
    fault->sporadic = (uint8_t)sporadic;
    fault->emissions = (uint8_t)emissions;
}

void VehicleReset(void)
{
    Unit *u;
    memset(units, 0, sizeof(units));
    startTime = Now();

    u = &units[0]; /* Mono Motronic 1.2.1 */
    u->address = 0x01; u->baudRate = 9600; u->coding = 31;
    AddFault(u, 522, 31, 0, 0);
    AddFault(u, 537, 27, 1, 0);

    u = &units[1]; /* instruments */
    u->address = 0x17; u->baudRate = 9600; u->coding = 1102; u->workshopCode = 12345;
    AddFault(u, 771, 30, 1, 0);
    AddFault(u, 1039, 31, 0, 0);
    AddFault(u, 1117, 27, 1, 0);
    u->adaption[2] = 1;
    u->adaption[30] = 128;
    u->odometer = 123456;

    u = &units[2]; /* immobilizer */
    u->address = 0x25; u->baudRate = 4800; u->coding = 0; u->workshopCode = 12345;
    AddFault(u, 1176, 27, 1, 0);
    u->adaption[21] = 2;

    u = &units[3]; /* automatic gearbox */
    u->address = 0x02; u->slowInit = 1; u->coding = 2; u->workshopCode = 12345;
    AddFault(u, 1792, 3, 0, 1);
    AddFault(u, 1888, 9, 1, 1);

    u = &units[4]; /* ABS */
    u->address = 0x03; u->fastInit = 1; u->coding = 18463; u->workshopCode = 12345;
    AddFault(u, 1276, 4, 1, 0);
    AddFault(u, 283, 1, 0, 0);

    u = &units[5]; /* OBD-II engine */
    u->address = 0x33; u->slowInit = 1; u->fastInit = 1;
    u->obd[0] = 0x0101; u->obd[1] = 0x0130; u->obd[2] = 0x0420; u->obdCount = 3;
}

static int IsKw2000Vag(Unit *unit)
{
    return unit != NULL && (unit->address == 0x02 || unit->address == 0x03);
}

/* ---- Connecting ---------------------------------------------------------------------------- */

uint32_t VehicleKw1281Init(uint8_t address, uint32_t baudRate)
{
    Unit *unit = Find(address);
    if (unit == NULL || (unit->baudRate == 0 && !unit->slowInit))
        return MC_NO_ANSWER;
    if (unit->baudRate == 0)
        return baudRate == 10400 ? MC_USE_KWP2000 : MC_INVALID_CHECKSUM;
    if ((uint32_t)unit->baudRate != baudRate)
        return MC_INVALID_CHECKSUM;
    return MC_OK;
}

uint32_t VehicleKw2000Init(uint8_t address, int fast)
{
    Unit *unit = Find(address);
    if (unit == NULL)
        return MC_NO_ANSWER;
    if (unit->baudRate != 0)
        return fast ? MC_NO_ANSWER : MC_INVALID_CHECKSUM;
    if (!(fast ? unit->fastInit : unit->slowInit))
        return MC_NO_ANSWER;
    unit->session = 0x81;
    return MC_OK;
}

void VehicleSessionEnd(uint8_t address)
{
    Unit *unit = Find(address);
    if (unit != NULL)
    {
        unit->loggedIn = 0;
        unit->session = 0x81;
        unit->actuator = 0;
        unit->actuatorRunning = 0;
    }
}

/* ---- KW1281 services ------------------------------------------------------------------------ */

static void AddText(McStrings *strings, const char *text)
{
    snprintf(strings->text[strings->count++], MC_MAX_TEXT, "%s", text);
}

uint32_t VehicleDescriptions(uint8_t address, McStrings *strings)
{
    Unit *unit = Find(address);
    strings->count = 0;
    if (unit == NULL || unit->baudRate == 0)
        return MC_REJECTED;
    switch (address)
    {
    case 0x01:
        AddText(strings, "3A0907311  ");
        AddText(strings, "MONO MOTRONIC 1.2.1 D05");
        snprintf(strings->text[strings->count++], MC_MAX_TEXT, "$SC:%05u", unit->coding);
        break;
    case 0x17:
        AddText(strings, "1H0919033A  ");
        AddText(strings, "KOMBI+WEGFAHRSP VDO V05");
        snprintf(strings->text[strings->count++], MC_MAX_TEXT, "$SC:%05u", unit->coding);
        snprintf(strings->text[strings->count++], MC_MAX_TEXT, "$WC:%05u", unit->workshopCode);
        break;
    default:
        AddText(strings, "6X0953253   ");
        AddText(strings, "IMMOBILIZER      D09");
        snprintf(strings->text[strings->count++], MC_MAX_TEXT, "$SC:%05u", unit->coding);
        snprintf(strings->text[strings->count++], MC_MAX_TEXT, "$WC:%05u", unit->workshopCode);
        AddText(strings, "VWZ7Z0W0612345");
        break;
    }
    return MC_OK;
}

uint32_t VehicleIdle(uint8_t address)
{
    Unit *unit = Find(address);
    if (unit != NULL && VehicleTime() < unit->busyUntil)
        return MC_BUSY;
    return MC_OK;
}

/* DTC group 0 is all faults, 1 the emissions-related ones. */
static int InGroup(const Fault *fault, uint32_t group)
{
    return group != 1 || fault->emissions;
}

/* The unit's faults of the group as the adapter passes them on; returns their count. */
static int CopyFaults(Unit *unit, uint32_t group, McFault *faults)
{
    int i, count = 0;
    for (i = 0; i < unit->faultCount; i++)
    {
        if (!InGroup(&unit->faults[i], group))
            continue;
        faults[count].sporadic = unit->faults[i].sporadic;
        faults[count].code = unit->faults[i].code;
        faults[count].subCode = unit->faults[i].subCode;
        faults[count].reserved = 0;
        count++;
    }
    return count;
}

uint32_t VehicleFaults(uint8_t address, McFault *faults, int *count)
{
    *count = CopyFaults(Find(address), 0, faults);
    if (*count == 0)
    {
        /* An empty fault memory reads as the "no fault" entry. */
        faults[0].sporadic = 0;
        faults[0].code = 0xFFFF;
        faults[0].subCode = 8;
        faults[0].reserved = 0;
        *count = 1;
    }
    return MC_OK;
}

uint32_t VehicleClearFaults(uint8_t address)
{
    Unit *unit = Find(address);
    unit->faultCount = 0;
    if (address == 0x01)
        unit->busyUntil = VehicleTime() + 2.0;
    return MC_OK;
}

uint32_t VehicleClearAdaptions(uint8_t address, uint32_t workshopCode)
{
    Unit *unit = Find(address);
    if (address != 0x17)
        return MC_REJECTED;
    unit->adaption[2] = 1;
    unit->adaption[30] = 128;
    unit->workshopCode = workshopCode;
    return MC_OK;
}

uint32_t VehicleSetCoding(uint8_t address, uint32_t workshopCode, uint16_t coding)
{
    Unit *unit = Find(address);
    if (address != 0x17 || coding > 32767)
        return MC_REJECTED;
    unit->coding = coding;
    unit->workshopCode = workshopCode;
    return MC_OK;
}

uint32_t VehicleLogin(uint8_t address, uint32_t workshopCode, uint16_t passCode)
{
    Unit *unit = Find(address);
    (void)workshopCode;
    if (address == 0x01)
        return MC_REJECTED;
    unit->loggedIn = passCode == PASSCODE;
    return unit->loggedIn ? MC_OK : MC_ACCESS_DENIED;
}

/* The instruments' values: vehicle speed, engine speed, fuel level (0.1 l), coolant (0.1 degC). */
static void InstrumentValues(double t, int *values)
{
    values[0] = 0;
    values[1] = Round(EngineSpeed(t));
    values[2] = Round(FuelLevel(t) * 10);
    values[3] = Round(Coolant(t) * 10);
}

static void Zone(McZones *zones, uint8_t type, int32_t value)
{
    McZone *zone = &zones->zone[zones->count++];
    zone->type = type;
    zone->value = value;
    zone->string = NULL;
}

static void ZoneText(McZones *zones, const char *text)
{
    int i = zones->count++;
    snprintf(zones->text[i], MC_MAX_TEXT, "%s", text);
    zones->zone[i].type = 0;
    zones->zone[i].value = 0;
    zones->zone[i].string = zones->text[i];
}

uint32_t VehicleGroup(uint8_t address, uint32_t mode, uint8_t group, McZones *zones)
{
    double t = VehicleTime();
    double rpm = EngineSpeed(t);
    char text[MC_MAX_TEXT];
    int minutes;
    zones->count = 0;
    if (address == 0x01 || mode != 0)
        return MC_REJECTED;
    if (address == 0x25)
    {
        if (group != 1)
            return MC_NOT_AVAILABLE;
        Zone(zones, 16, 0x0707);
        Zone(zones, 254, Find(address)->adaption[21]);
        Zone(zones, 1, Round(rpm));
        Zone(zones, 37, 3);
        return MC_OK;
    }
    switch (group)
    {
    case 1:
        Zone(zones, 7, 0);
        Zone(zones, 1, Round(rpm));
        ZoneText(zones, rpm < 500 ? "Oil pressure low" : "Oil pressure OK");
        minutes = 10 * 60 + 30 + (int)(t / 60.0);
        snprintf(text, sizeof(text), "%02d:%02d", minutes / 60 % 24, minutes % 60);
        ZoneText(zones, text);
        return MC_OK;
    case 2:
        Zone(zones, 36, (int32_t)Find(address)->odometer);
        Zone(zones, 19, Round(FuelLevel(t) * 10));
        Zone(zones, 40, Round((40.0 + 5.0 * (45.0 - FuelLevel(t))) * 10));
        Zone(zones, 5, Round(Outside(t) * 10));
        return MC_OK;
    case 3:
        Zone(zones, 5, Round(Coolant(t) * 10));
        Zone(zones, 37, 1);
        Zone(zones, 5, Round(OilTemp(t) * 10));
        Zone(zones, 16, 0x0300 | (rpm < 500 ? 0x01 : 0) | (Coolant(t) > 105 ? 0x02 : 0));
        return MC_OK;
    }
    return MC_NOT_AVAILABLE;
}

uint32_t VehicleMeasurement(uint8_t address, uint8_t zone, uint16_t *value)
{
    double t = VehicleTime();
    int values[4];
    if (address == 0x01)
        return MC_NOT_AVAILABLE;
    if (address == 0x25)
    {
        if (zone == 1)
            *value = (uint16_t)Round(EngineSpeed(t));
        else if (zone == 2)
            *value = Find(address)->adaption[21];
        else
            return MC_NOT_AVAILABLE;
        return MC_OK;
    }
    if (zone < 1 || zone > 4)
        return MC_NOT_AVAILABLE;
    InstrumentValues(t, values);
    *value = (uint16_t)values[zone - 1];
    return MC_OK;
}

static uint8_t Clamp(double value)
{
    int v = Round(value);
    return (uint8_t)(v < 0 ? 0 : v > 255 ? 255 : v);
}

static void BasicSettingsBytes(double t, uint8_t *bytes)
{
    bytes[0] = Clamp(EngineSpeed(t) / 10.0);
    bytes[1] = Clamp(Coolant(t) + 50.0);
    bytes[2] = Clamp(128.0 + 4.0 * Lambda(t));
    bytes[3] = Clamp(Throttle(t) * 2.0);
    bytes[4] = Clamp(IntakeAir(t) + 50.0);
    bytes[5] = Clamp(Voltage(t) * 16.0);
}

uint32_t VehicleBasicSettings(uint8_t address, uint32_t mode, uint8_t *bytes, int *count)
{
    double t = VehicleTime();
    if (address != 0x01 || mode != 1)
        return MC_REJECTED;
    if (EngineSpeed(t) > 2000.0)
        return MC_NOT_AVAILABLE;
    BasicSettingsBytes(t, bytes);
    *count = 6;
    return MC_OK;
}

uint32_t VehicleActuator(uint8_t address, uint16_t *code)
{
    Unit *unit = Find(address);
    int last = address == 0x01 ? 3 : address == 0x17 ? 4 : 0;
    if (unit->actuator >= last)
    {
        unit->actuator = 0;
        *code = 0;
    }
    else
        *code = (uint16_t)++unit->actuator;
    return MC_OK;
}

uint32_t VehicleAdaption(uint8_t address, int action, uint32_t workshopCode, uint8_t channel,
    uint16_t newValue, uint16_t *value, McZones *zones)
{
    Unit *unit = Find(address);
    double t = VehicleTime();
    uint16_t current;
    uint16_t maximum;
    zones->count = 0;
    if (address == 0x17 && channel == 9)
    {
        current = (uint16_t)(unit->odometer / 10);
        maximum = 65535;
    }
    else if ((address == 0x17 && (channel == 2 || channel == 30)) || (address == 0x25 && channel == 21))
    {
        current = unit->adaption[channel];
        maximum = channel == 2 ? 1 : channel == 30 ? 255 : 8;
    }
    else
        return MC_NOT_AVAILABLE;
    if (action != MC_ADAPTION_GET)
    {
        if (address == 0x25 && !unit->loggedIn)
            return MC_ACCESS_DENIED;
        if (newValue > maximum || (channel == 21 && newValue < 1))
            return MC_REJECTED;
        if (action == MC_ADAPTION_SAVE)
        {
            if (channel == 9 && !unit->loggedIn)
                return MC_ACCESS_DENIED;
            if (channel == 9 && newValue < current)
                return MC_REJECTED;
            if (channel == 9)
                unit->odometer = (uint32_t)newValue * 10;
            else
                unit->adaption[channel] = newValue;
            unit->workshopCode = workshopCode;
        }
        current = newValue;
    }

    *value = current;
    if (channel == 9)
        Zone(zones, 36, (int32_t)current * 10);
    else if (channel == 30)
        Zone(zones, 19, Round(FuelLevel(t) * (1.0 + (current - 128) / 1000.0) * 10));
    return MC_OK;
}

/* The bytes of a unit's memory, computed from its state; -1 = protected, -2 = past the end. */
static int MemoryByte(Unit *unit, int kind, int address, double t)
{
    uint8_t bytes[6];
    int i;
    switch (unit->address)
    {
    case 0x01:
        if (kind != MC_RAM || address > 0xFF)
            return -2;
        if (address >= 0x80)
            return -1;
        if (address >= 0x30 && address < 0x36)
        {
            BasicSettingsBytes(t, bytes);
            return bytes[address - 0x30];
        }
        break;
    case 0x17:
        if (kind == MC_RAM)
        {
            uint32_t ms = (uint32_t)(t * 1000.0);
            int words[4];
            if (address > 0x7FF)
                return -2;
            if (address >= 0x400 && address < 0x500)
                return -1;
            InstrumentValues(t, words);
            if (address < 0x08)
                return (words[address / 2] >> (8 * (address % 2))) & 0xFF;
            if (address < 0x0C)
                return (ms >> (8 * (address - 0x08))) & 0xFF;
        }
        else if (kind == MC_EPROM)
        {
            static const char part[] = "1H0919033A";
            uint32_t x;
            if (address > 0x7FFF)
                return -2;
            if (address >= 0x7F00 && address < 0x7F00 + (int)sizeof(part) - 1)
                return (uint8_t)part[address - 0x7F00];
            x = (uint32_t)address * 1103515245u + 12345u;
            return (x >> 16) & 0xFF;
        }
        else
        {
            if (address > 0x1FF)
                return -2;
            if (address >= 0xC0 && address < 0x100)
                return -1;
            if (address < 2)
                return (unit->coding >> (8 * address)) & 0xFF;
            if (address < 4)
                return (unit->workshopCode >> (8 * (address - 2))) & 0xFF;
            if (address >= 0x10 && address < 0x14)
                return (unit->odometer >> (8 * (address - 0x10))) & 0xFF;
            if (address == 0x20)
                return unit->adaption[2];
            if (address == 0x21)
                return unit->adaption[30];
            break;
        }
        break;
    default: /* 0x25 */
        if (kind == MC_EPROM)
            return -2;
        if (kind == MC_EEPROM)
        {
            if (address > 0x7F)
                return -2;
            if (address >= 0x40)
                return -1;
            return address == 0 ? unit->adaption[21] : 0xFF;
        }
        if (address > 0xFF)
            return -2;
        return (address * 7 + 3) & 0xFF;
    }

    /* Fault memory: 3 bytes per fault (code little-endian, subcode | 0x80 if sporadic). */
    i = address - ((unit->address == 0x01) ? 0x40 : 0x30);
    if (((unit->address == 0x01 && kind == MC_RAM) || kind == MC_EEPROM) && i >= 0 && i < 12)
    {
        Fault *fault;
        if (i / 3 >= unit->faultCount)
            return 0xFF;
        fault = &unit->faults[i / 3];
        return i % 3 == 0 ? fault->code & 0xFF : i % 3 == 1 ? fault->code >> 8 :
            fault->subCode | (fault->sporadic ? 0x80 : 0);
    }
    return kind == MC_EEPROM ? 0xFF : (address * 7 + 3) & 0xFF;
}

uint32_t VehicleMemory(uint8_t address, int kind, uint16_t start, int count, uint8_t *data)
{
    Unit *unit = Find(address);
    double t = VehicleTime();
    int i;
    for (i = 0; i < count; i++)
    {
        int value = MemoryByte(unit, kind, start + i, t);
        if (value == -2)
            return MC_NOT_AVAILABLE;
        if (value == -1)
            return MC_ACCESS_DENIED;
        data[i] = (uint8_t)value;
    }
    return MC_OK;
}

/* ---- KW2000 services ------------------------------------------------------------------------ */

uint32_t VehicleIdentification(uint8_t address, McIdentificationGeneral *identification)
{
    Unit *unit = Find(address);
    if (!IsKw2000Vag(unit))
        return MC_REJECTED;
    snprintf(identification->partNumber, sizeof(identification->partNumber), "%s",
        address == 0x02 ? "01M927733" : "1J0907379G");
    snprintf(identification->partName, sizeof(identification->partName), "%s",
        address == 0x02 ? "AG4 Getriebe 01M" : "ABS/ASR 20 IE CAN");
    identification->coding = unit->coding;
    identification->workshopCode = unit->workshopCode;
    identification->importerCode = 444;
    return MC_OK;
}

uint32_t VehicleCapabilities(uint8_t address, uint32_t *capabilities)
{
    Unit *unit = Find(address);
    if (!IsKw2000Vag(unit))
        return MC_REJECTED;
    *capabilities = address == 0x02 ? 0x3F : 0x0F;
    return MC_OK;
}

uint32_t VehicleDiagnosticSession(uint8_t address, uint32_t mode)
{
    Unit *unit = Find(address);
    if (!IsKw2000Vag(unit) || (mode != 0x81 && mode != 0x89))
        return MC_REJECTED;
    unit->session = mode;
    return MC_OK;
}

/* The ABS (not an emissions unit) refuses group 1. */
static int GroupOk(Unit *unit, uint32_t group)
{
    return IsKw2000Vag(unit) && group <= 1 && !(group == 1 && unit->address == 0x03);
}

uint32_t VehicleDtcs(uint8_t address, uint32_t status, uint32_t group, McFault *dtcs, int *count)
{
    Unit *unit = Find(address);
    (void)status;
    if (!GroupOk(unit, group))
        return MC_REJECTED;
    *count = CopyFaults(unit, group, dtcs);
    return MC_OK;
}

uint32_t VehicleClearDtcs(uint8_t address, uint32_t group)
{
    Unit *unit = Find(address);
    int i, kept = 0;
    if (!GroupOk(unit, group))
        return MC_REJECTED;
    for (i = 0; i < unit->faultCount; i++)
        if (!InGroup(&unit->faults[i], group))
            unit->faults[kept++] = unit->faults[i];
    unit->faultCount = kept;
    return MC_OK;
}

uint32_t VehicleFreezeFrame(uint8_t address, uint16_t code, McZones *zones)
{
    Unit *unit = Find(address);
    int i;
    zones->count = 0;
    if (!IsKw2000Vag(unit))
        return MC_REJECTED;
    for (i = 0; i < unit->faultCount; i++)
        if (unit->faults[i].code == code)
            break;
    if (i == unit->faultCount)
        return MC_NOT_AVAILABLE;
    /* The values the unit stored when it set the fault. */
    switch (code)
    {
    case 1792: Zone(zones, 1, 2450); Zone(zones, 7, 52); break;
    case 1888: Zone(zones, 5, 1185); break;
    case 1276: Zone(zones, 7, 0); Zone(zones, 6, 1385); break;
    default: Zone(zones, 7, 31); Zone(zones, 16, 0x0301); break;
    }
    return MC_OK;
}

static int SolenoidOn(double t)
{
    return fmod(t, 1.0) < 0.5;
}

uint32_t VehicleLocalId(uint8_t address, uint8_t localId, McZones *zones)
{
    Unit *unit = Find(address);
    double t = VehicleTime();
    zones->count = 0;
    if (!IsKw2000Vag(unit))
        return MC_REJECTED;
    if (address == 0x02)
    {
        switch (localId)
        {
        case 1:
            Zone(zones, 1, Round(EngineSpeed(t)));
            Zone(zones, 7, 0);
            ZoneText(zones, "P");
            return MC_OK;
        case 2:
            Zone(zones, 5, Round(GearOilTemp(t) * 10));
            Zone(zones, 6, Round(Voltage(t) * 100));
            return MC_OK;
        case 3:
            Zone(zones, 16, 0x0700 | (unit->actuatorRunning && SolenoidOn(t) ? 1 << (unit->actuator - 1) : 0));
            Zone(zones, 23, 0);
            return MC_OK;
        }
    }
    else
    {
        switch (localId)
        {
        case 1:
            Zone(zones, 7, 0);
            Zone(zones, 7, 0);
            Zone(zones, 7, 0);
            Zone(zones, 7, 0);
            return MC_OK;
        case 2:
            Zone(zones, 6, Round(Voltage(t) * 100));
            Zone(zones, 16, 0x0300 | (unit->actuatorRunning && unit->actuator == 1 && SolenoidOn(t) ? 0x02 : 0));
            return MC_OK;
        }
    }
    return MC_NOT_AVAILABLE;
}

uint32_t VehicleIsoActuator(uint8_t address, uint32_t option)
{
    Unit *unit = Find(address);
    int last = address == 0x02 ? 2 : 3;
    if (!IsKw2000Vag(unit) || option > 1)
        return MC_REJECTED;
    if (unit->session != 0x89)
        return MC_REJECTED;
    if (option == 0)
    {
        /* Start: select the first actuator, stopping one that runs. */
        unit->actuator = 1;
        unit->actuatorRunning = 0;
    }
    else if (unit->actuator != 0 && !unit->actuatorRunning)
        /* Next on a selected actuator runs it. */
        unit->actuatorRunning = 1;
    else
    {
        /* Next on a running actuator stops it and selects the following one (none past the
           last: the end); with none selected it selects the first. */
        unit->actuator = unit->actuator == last ? 0 : unit->actuator + 1;
        unit->actuatorRunning = 0;
    }
    return MC_OK;
}

uint32_t VehicleIsoActuatorData(uint8_t address, McZones *zones)
{
    Unit *unit = Find(address);
    double t = VehicleTime();
    int on = SolenoidOn(t);
    zones->count = 0;
    if (!IsKw2000Vag(unit))
        return MC_REJECTED;
    if (unit->actuator == 0)
        return MC_OK;
    Zone(zones, 254, unit->actuator);
    if (!unit->actuatorRunning)
        return MC_OK;
    Zone(zones, 6, on ? Round(Voltage(t) * 100) : 0);
    Zone(zones, 16, 0x0100 | on);
    return MC_OK;
}

uint32_t VehicleObdDtcs(uint8_t address, uint16_t *codes, int *count)
{
    Unit *unit = Find(address);
    int i;
    if (unit == NULL || unit->address != 0x33)
        return MC_REJECTED;
    for (i = 0; i < unit->obdCount; i++)
        codes[i] = unit->obd[i];
    *count = unit->obdCount;
    return MC_OK;
}

uint32_t VehicleObdClear(uint8_t address)
{
    Unit *unit = Find(address);
    if (unit == NULL || unit->address != 0x33)
        return MC_REJECTED;
    unit->obdCount = 0;
    return MC_OK;
}
