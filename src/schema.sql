CREATE TABLE raw_material (
    raw_id NUMBER PRIMARY KEY,
    raw_type_id NUMBER,
    language_id NUMBER,
    raw_status_flag CHAR(1),
    raw_status_date DATE,
    raw_username VARCHAR2(30),
    in_product_flag CHAR(1)
);

CREATE TABLE raw_text (
    raw_id NUMBER,
    raw_seq_no NUMBER,
    text VARCHAR2(665),
    PRIMARY KEY (raw_id, raw_seq_no)
);

CREATE TABLE mm (
    raw_id NUMBER PRIMARY KEY,
    mm_description VARCHAR2(255),
    mm_status_flag CHAR(1),
    file_extension VARCHAR2(10),
    metadata_type_id NUMBER
);

CREATE TABLE mm_blob (
    raw_id NUMBER PRIMARY KEY,
    mm_blob BLOB
);

CREATE TABLE helper (
    file_extension VARCHAR2(10) PRIMARY KEY,
    edit_helper_app VARCHAR2(255),
    view_helper_app VARCHAR2(255)
);

CREATE SEQUENCE seq_raw_material;
