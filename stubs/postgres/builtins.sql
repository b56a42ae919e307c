-- Stand-in for the SQL Server / Oracle built-ins that the library's given SQL calls, created in each
-- database of the stand-in server. SYSDATE, seq.NEXTVAL and CURRVAL, TOP, ROWNUM and CONVERT are translated by
-- the providers instead (stubs/PgProvider.cs). Safe to run again.
CREATE OR REPLACE FUNCTION getdate() RETURNS timestamp LANGUAGE sql AS 'SELECT LOCALTIMESTAMP::timestamp';
-- The key that the batch's own insert drew, as SQL Server gives it: a batch runs here as one transaction, and
-- one that wrote nothing, such as a later batch, gets NULL.
CREATE OR REPLACE FUNCTION scope_identity() RETURNS bigint LANGUAGE sql AS
  'SELECT CASE WHEN txid_current_if_assigned() IS NOT NULL THEN lastval() END';
CREATE OR REPLACE FUNCTION year(d timestamp) RETURNS integer LANGUAGE sql AS 'SELECT EXTRACT(YEAR FROM d)::integer';
CREATE OR REPLACE FUNCTION month(d timestamp) RETURNS integer LANGUAGE sql AS 'SELECT EXTRACT(MONTH FROM d)::integer';
CREATE OR REPLACE FUNCTION charindex(find text, search text) RETURNS integer LANGUAGE sql AS 'SELECT strpos(search, find)';
CREATE OR REPLACE FUNCTION instr(search text, find text) RETURNS integer LANGUAGE sql AS 'SELECT strpos(search, find)';
CREATE OR REPLACE FUNCTION text_plus(a text, b text) RETURNS text LANGUAGE sql AS 'SELECT a || b';
DO $$ BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '+' AND oprleft = 'text'::regtype AND oprright = 'text'::regtype) THEN
    CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = text_plus);
  END IF;
END $$;
CREATE OR REPLACE VIEW dual AS SELECT 'X'::varchar AS dummy;
CREATE OR REPLACE VIEW sysobjects AS SELECT oid::bigint AS id, upper(relname::text) AS name FROM pg_class;
CREATE OR REPLACE VIEW syscolumns AS SELECT attrelid::bigint AS id, upper(attname::text) AS name FROM pg_attribute WHERE attnum > 0;
