// Prints an account SAS query string for Azurite's development account (devstoreaccount1),
// signed with Azurite's published development key: blob service, every resource type and permission.
const crypto = require("crypto");

const account = "devstoreaccount1";
const key = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
const fields = { sv: "2019-02-02", ss: "b", srt: "sco", sp: "racwdl", se: "2099-01-01T00:00:00Z" };

const stringToSign = [account, fields.sp, fields.ss, fields.srt, "", fields.se, "", "", fields.sv, ""].join("\n");
const sig = crypto.createHmac("sha256", Buffer.from(key, "base64")).update(stringToSign, "utf8").digest("base64");
const query = Object.entries(fields).map(([name, value]) => name + "=" + encodeURIComponent(value));
console.log(query.concat("sig=" + encodeURIComponent(sig)).join("&"));
