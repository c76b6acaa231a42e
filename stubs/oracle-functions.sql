-- Stand-in for Oracle's built-ins that BelteVio's SQL calls, as MariaDB stored functions.
-- Loaded into BelteVio's database by stubs/start-mariadb; dbms_lob is a database of its own.
CREATE DATABASE IF NOT EXISTS dbms_lob;
CREATE OR REPLACE FUNCTION dbms_lob.getlength(lob LONGBLOB) RETURNS BIGINT DETERMINISTIC RETURN LENGTH(lob);
CREATE OR REPLACE FUNCTION dbms_lob.compare(lob1 LONGBLOB, lob2 LONGBLOB) RETURNS INT DETERMINISTIC RETURN STRCMP(lob1, lob2);
CREATE OR REPLACE FUNCTION EMPTY_BLOB() RETURNS LONGBLOB DETERMINISTIC RETURN '';
