#!/usr/bin/env bash
# Starts the service as start.sh does, on ports of its own, and calls each web method over SOAP.
cd "$(dirname "$0")/.."
export PORT=18080 FCGI_PORT=19000
url=http://127.0.0.1:$PORT/FUWebService.asmx
setting() { sed -n "s|.*key=\"$1\" value=\"\([^\"]*\)\".*|\1|p" src/Web.config; }
up=$(setting Path) mesaj=$(setting PathMesaj) sube=TEST$$
setsid ./start.sh > /tmp/fileuploadweb-test.log 2>&1 &
cp src/Web.config /tmp/fileuploadweb-Web.config.$$
trap 'kill -- -$!; rm -rf "$up$sube" "$mesaj$sube" "$mesaj${sube}B"; mv /tmp/fileuploadweb-Web.config.$$ src/Web.config' EXIT
for i in $(seq 180); do curl -sf "$url?wsdl" > /dev/null && break; sleep 1; done
pass=0 fail=0
check() { if [ "$2" = "$3" ]; then pass=$((pass+1)); else fail=$((fail+1)); echo "FAIL: $1: got '$2', want '$3'"; fi; }

# call METHOD PARAMETERS [PASSWORD]: prints the method's result
call() {
  local r=$(curl -s -H 'Content-Type: text/xml; charset=utf-8' -H "SOAPAction: \"http://tempuri.org/$1\"" --data-binary @- "$url" <<XML
<?xml version="1.0" encoding="utf-8"?>
<soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Header>
<AuthHeader xmlns="http://tempuri.org/"><Username>YOUR_USERNAME</Username><Password>${3:-YOUR_PASSWORD}</Password></AuthHeader>
</soap:Header><soap:Body><$1 xmlns="http://tempuri.org/">$2</$1></soap:Body></soap:Envelope>
XML
)
  case $r in *"<$1Response"*) sed -n "s|.*<$1Result>\(.*\)</$1Result>.*|\1|p" <<< "$r" ;; *) echo "no response: $r" ;; esac
}
# zip64 NAME=CONTENT ...: prints a zip holding those entries, in base64
zip64() { python3 -c 'import sys, io, zipfile, base64
b = io.BytesIO(); z = zipfile.ZipFile(b, "w")
for a in sys.argv[1:]: z.writestr(*a.split("=", 1))
z.close(); print(base64.b64encode(b.getvalue()).decode())' "$@"; }

# UploadFile
mkdir -p "$up$sube"; touch -d '2 hours ago' "$up$sube/old.zip"; touch "$up$sube/new.zip"
check "upload" "$(call UploadFile "<f>$(zip64 sub/a.txt=alt top.txt=ust)</f><fileName>u.zip</fileName><subeKod>$sube</subeKod>")" OK
check "extracted" "$(cat "$up$sube/sub/a.txt") $(cat "$up$sube/top.txt")" "alt ust"
check "zips left" "$(cd "$up$sube" && ls *.zip)" new.zip
check "wrong password" "$(call UploadFile "<f>$(zip64 a=b)</f><fileName>p.zip</fileName><subeKod>$sube</subeKod>" wrong)" "Hatalı kullanıcı bilgisi"
check "subeKod .." "$(call UploadFile "<f>$(zip64 a=b)</f><fileName>p.zip</fileName><subeKod>..</subeKod>")" "Geçersiz dosya yolu"
check "fileName ..\\" "$(call UploadFile "<f>$(zip64 a=b)</f><fileName>..\\x.zip</fileName><subeKod>$sube</subeKod>")" "Geçersiz dosya yolu"
check "entry ../" "$(call UploadFile "<f>$(zip64 ../x.txt=kotu)</f><fileName>e.zip</fileName><subeKod>$sube</subeKod>")" "Geçersiz dosya yolu: ../x.txt"
check "nothing outside" "$(ls "$up" | grep -c -x -e x.txt -e x.zip)" 0

# SetMesaj writes into the branch folder, which it does not create
mkdir -p "$mesaj$sube"
check "set" "$(call SetMesaj "<kasa>7,12</kasa><subeKod>$sube</subeKod><errorMessage>hata var</errorMessage>")" ""
check "written" "$(cat "$mesaj$sube/MESAJ.007" "$mesaj$sube/MESAJ.012")" "400000000000000 hata var
400000000000000 hata var"
call SetMesaj "<kasa>3</kasa><subeKod>$sube</subeKod><errorMessage></errorMessage>" > /dev/null
check "empty message" "$(cat "$mesaj$sube/MESAJ.003")" 300000000000000

# GetMesaj
echo "1000 yeni fiyat" > "$mesaj$sube/MESAJ.005"
check "get" "$(call GetMesaj "<kasa>3,7,5</kasa><subeKod>$sube</subeKod>")" "1000 yeni fiyat"
check "get none" "$(call GetMesaj "<kasa>3,7</kasa><subeKod>$sube</subeKod>")" ""
mkdir -p "$mesaj${sube}B"; cp "$mesaj$sube"/MESAJ.00[37] "$mesaj${sube}B"; echo "1000 B" > "$mesaj${sube}B/MESAJ.005"
check "concurrent, two branches" "$({ for i in $(seq 50); do call GetMesaj "<kasa>3,7,5</kasa><subeKod>$sube</subeKod>" &
  call GetMesaj "<kasa>3,7,5</kasa><subeKod>${sube}B</subeKod>" & done; wait; } | sort | uniq -c | tr -s ' ')" " 50 1000 B
 50 1000 yeni fiyat"
check "temp copy gone" "$(ls "${mesaj}TEMP" | grep -c MESAJ)" 0

# DownloadFile
head -c 300 /dev/urandom > "$mesaj$sube/d.bin"
check "download" "$(call DownloadFile "<fileName>d.bin</fileName><subeKod>$sube</subeKod>")" "$(base64 -w0 "$mesaj$sube/d.bin")"
check "download missing" "$(call DownloadFile "<fileName>yok.bin</fileName><subeKod>$sube</subeKod>")" ""

# The credentials are settings: a new password holds without a rebuild
sed -i 's|value="YOUR_PASSWORD"|value="YENI"|' src/Web.config
for i in $(seq 20); do r=$(call GetMesaj "<kasa>5</kasa><subeKod>$sube</subeKod>" YENI); [ "$r" = "1000 yeni fiyat" ] && break; sleep 0.5; done
check "password from Web.config" "$r" "1000 yeni fiyat"

echo "$pass passed, $fail failed"
[ "$fail" = 0 ] || { cat /tmp/fileuploadweb-test.log; false; }
