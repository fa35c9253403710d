CREATE TABLE products(gtin TEXT PRIMARY KEY NOT NULL,manufacturer TEXT NOT NULL,model TEXT NOT NULL,btk_interval_months INTEGER NOT NULL,active INTEGER NOT NULL CHECK(active IN (0,1)));
CREATE TABLE operators(operator_id TEXT PRIMARY KEY NOT NULL,first_name TEXT NOT NULL,last_name TEXT NOT NULL,active INTEGER NOT NULL CHECK(active IN (0,1)));
CREATE TABLE locations(location_id TEXT PRIMARY KEY NOT NULL,name TEXT NOT NULL,address TEXT,latitude REAL NOT NULL,longitude REAL NOT NULL,tolerance_m REAL NOT NULL,active INTEGER NOT NULL CHECK(active IN (0,1)));
