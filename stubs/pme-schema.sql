-- Stand-in PME database (SQLite): the table Source and one table for each view that the export
-- queries, named as the view. Date-times are text as Microsoft.Data.Sqlite writes a DateTime
-- parameter ('yyyy-MM-dd HH:mm:ss.FFFFFFF', UTC), so that comparisons on them hold.

CREATE TABLE Source
(
    ID INTEGER PRIMARY KEY
);

CREATE TABLE vXDADisturbanceData
(
    SourceID INTEGER NOT NULL,
    EventID INTEGER NOT NULL,
    Source TEXT NOT NULL,
    StartTimestampUTC TEXT,
    V1Duration REAL,
    V1Magnitude REAL,
    V2Duration REAL,
    V2Magnitude REAL,
    V3Duration REAL,
    V3Magnitude REAL,
    Nominal TEXT
);

CREATE TABLE vXDAWaveformData
(
    SourceID INTEGER NOT NULL,
    Source TEXT NOT NULL,
    Quantity TEXT,
    MeasurementType TEXT,
    MeasurementCharacteristic TEXT,
    Phase TEXT,
    SeriesType TEXT,
    TimeOfFirstPointUTC TEXT NOT NULL,
    TimeOfLastPointUTC TEXT,
    SamplingFrequency REAL,
    Scale REAL,
    Offset REAL,
    DataPointType TEXT,
    -- Packed 4-byte floats
    Samples BLOB
);

CREATE TABLE vXDATrendData
(
    SourceID INTEGER NOT NULL,
    Source TEXT NOT NULL,
    QuantityID INTEGER NOT NULL,
    Quantity TEXT NOT NULL,
    MeasurementType TEXT,
    MeasurementCharacteristic TEXT,
    Phase TEXT,
    SeriesType TEXT,
    TimestampUTC TEXT NOT NULL,
    Value REAL NOT NULL
);
