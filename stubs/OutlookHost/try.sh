#!/usr/bin/env bash
# Seeds a try of the add-in in a folder and starts the host example on it. The folder keeps the
# Outlook calendar (outlook-calendar.json), the Google calendar (google-calendar.json) and the
# add-in's own files (config/OutlookGoogleCalendarSync); a second start on it seeds nothing.
# Usage: bash stubs/OutlookHost/try.sh [folder]
set -eu
here=$(cd "$(dirname "$0")" && pwd)
dir=$(mkdir -p "${1:-/tmp/ogcs-try}" && cd "${1:-/tmp/ogcs-try}" && pwd)
export XDG_CONFIG_HOME="$dir/config" GOOGLE_CALENDAR_FILE="$dir/google-calendar.json"
app="$XDG_CONFIG_HOME/OutlookGoogleCalendarSync"
token="$app/google-token/Google.Apis.Auth.OAuth2.Responses.TokenResponse-user"
local_time() { date -d "$1" +%Y-%m-%dT%H:%M:%S; }
utc_time() { date -u -d "$1" +%Y-%m-%dT%H:%M:%SZ; }
mkdir -p "$app/google-token"
[ -f "$app/settings.json" ] || cat > "$app/settings.json" <<JSON
{ "GoogleClientId": "try-client-id", "GoogleClientSecret": "try-client-secret", "CalendarId": "primary" }
JSON
# Google sign-in stand-in: the token an earlier sign-in would have stored.
[ -f "$token" ] || cat > "$token" <<JSON
{ "access_token": "try-access", "token_type": "Bearer", "expires_in": 3600, "refresh_token": "try-refresh",
  "Issued": "$(local_time now)", "IssuedUtc": "$(utc_time now)" }
JSON
[ -f "$dir/outlook-calendar.json" ] || cat > "$dir/outlook-calendar.json" <<JSON
[ { "Subject": "Diş hekimi", "Location": "Kadıköy", "Start": "$(local_time 'tomorrow 10:00')", "End": "$(local_time 'tomorrow 11:00')" },
  { "Subject": "Proje toplantısı", "MeetingStatus": 1, "Start": "$(local_time '2 days 14:00')", "End": "$(local_time '2 days 15:00')" },
  { "Subject": "Haftalık spor", "IsRecurring": true, "Start": "$(local_time '3 days 18:00')", "End": "$(local_time '3 days 19:00')" } ]
JSON
[ -f "$GOOGLE_CALENDAR_FILE" ] || cat > "$GOOGLE_CALENDAR_FILE" <<JSON
{ "Items": [
  { "Summary": "Doğum günü yemeği", "Location": "Beşiktaş", "Start": { "DateTime": "$(utc_time '4 days 17:00')" }, "End": { "DateTime": "$(utc_time '4 days 19:00')" } },
  { "Summary": "Tatil", "Start": { "Date": "$(date -d '10 days' +%F)" }, "End": { "Date": "$(date -d '12 days' +%F)" } } ] }
JSON
echo "Deneme klasörü: $dir"
cd "$here/bin/Debug/net48"
exec mono OutlookHost.exe "$dir/outlook-calendar.json"
