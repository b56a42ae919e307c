-- The payment queue database: continuation parameters, split-payment data and the counter that
-- GetCounter hands out. Runs on the stand-in server after stubs/postgres/builtins.sql.
CREATE TABLE PARAMETER (
    I_TRANSACTIONID numeric,
    C_SOURCE varchar,
    C_NAME varchar,
    C_VALUE varchar,
    DATEENTERED timestamp DEFAULT LOCALTIMESTAMP
);

CREATE TABLE CUSTOMERACCOUNTAMOUNT (
    I_TRANSACTIONID numeric,
    C_SOURCE varchar,
    C_CUSTOMER varchar,
    C_ACCOUNT varchar,
    N_AMOUNT numeric
);

CREATE TABLE COUNTER (
    C_CODE varchar PRIMARY KEY,
    N_VALUE numeric NOT NULL
);

-- Next value of the named counter; a new name starts at 1.
CREATE PROCEDURE GetCounter(counter_code varchar, OUT counter_value numeric) LANGUAGE sql AS $$
    INSERT INTO COUNTER (C_CODE, N_VALUE) VALUES (counter_code, 1)
    ON CONFLICT (C_CODE) DO UPDATE SET N_VALUE = COUNTER.N_VALUE + 1
    RETURNING N_VALUE;
$$;
