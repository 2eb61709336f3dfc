-- 编码规则表：只建 DomainServiceBase 取流水号的SQL用到的字段（PostgreSQL）
CREATE TABLE IF NOT EXISTS "T_PF_CODE_RULE" (
    "CODE_TYPE" integer NOT NULL,
    "ORG_ID" uuid NULL,
    "ENABLE_STATUS" integer NOT NULL DEFAULT 0,
    "IS_IGNORE_DATE" boolean NOT NULL DEFAULT false,
    "TAKE_RETAIN_MIN" integer NOT NULL DEFAULT 0
);
