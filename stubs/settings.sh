#!/usr/bin/env bash
# Writes the adapter's settings where it reads them, HKLM\SOFTWARE\Rublon\ADFS, as the installer does on
# Windows; under Mono that key is a file. Arguments: system token, secret key, API address, FailMode
# (bypass or deny) and, optionally, maxRublonAuthWaitTime in seconds (600 when not given).
set -eu
dir=/etc/mono/registry/LocalMachine/software/rublon/adfs
mkdir -p "$dir"
cat > "$dir/values.xml" <<XML
<values>
<value name="SystemToken" type="string">$1</value>
<value name="SecretKey" type="string">$2</value>
<value name="RublonApiServer" type="string">$3</value>
<value name="FailMode" type="string">$4</value>
<value name="maxRublonAuthWaitTime" type="int">${5:-600}</value>
</values>
XML
