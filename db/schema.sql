-- PostgreSQL schema of the ERP tables that the library reads and writes.
-- Dates are whole seconds since 1970-01-01.
CREATE SCHEMA MD;

CREATE TABLE MD.sysparams (C text, sysvalue text, paramClass integer);

CREATE TABLE MD.Company (I bigint PRIMARY KEY, C bigint, N text, Address text, PARENT bigint);

CREATE TABLE POS (I bigint PRIMARY KEY, C text, N text, Address text);

CREATE TABLE WShift (I bigint PRIMARY KEY, WDATE bigint, POS bigint);

CREATE TABLE EINVInfo (C text, N text);

CREATE TABLE EINVSign (C text, N text, VAR1 text, VAR2 text, VAR3 text, T integer, pos bigint);

CREATE TABLE EINVSeri (C text, N text, POS bigint, einvtype integer, TT integer);

CREATE TABLE EINVLog (B bigint, ercode integer, reqdate bigint, remark text, T integer, cc bigint, pos bigint, Op text, SysU bigint, SysD bigint);

-- The document table (the TrTab parameter)
CREATE TABLE TrTab (
    I bigint PRIMARY KEY, B bigint, D bigint, N text, T text, TT integer, ET integer, Fin integer, DstID bigint,
    U4 integer, WaterClass text, i2 bigint, i5 bigint, i6 bigint,
    i11 text, i12 text, i13 text, i14 text, i15 text, i16 text, i17 text, i19 text
);
