#!/bin/bash
# Stand-in for the Windows host settings that Mono lacks and the code reads:
# - the registry value HKLM\SOFTWARE\Microsoft\Cryptography MachineGuid (Mono keeps its own
#   registry; the GUID is taken from this machine's /etc/machine-id);
# - the time zone id "E. South America Standard Time", an alias of America/Sao_Paulo.
set -e
zone=/usr/share/zoneinfo
if [ ! -e "$zone/E. South America Standard Time" ]; then
  ln -s "$zone/America/Sao_Paulo" "$zone/E. South America Standard Time"
fi
id=$(cat /etc/machine-id 2>/dev/null || cat /proc/sys/kernel/random/uuid | tr -d -)
guid="${id:0:8}-${id:8:4}-${id:12:4}-${id:16:4}-${id:20:12}"
csharp -e "var root = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64); var key = root.CreateSubKey(@\"SOFTWARE\Microsoft\Cryptography\"); key.SetValue(\"MachineGuid\", \"$guid\"); key.Close(); root.Close();"
echo "MachineGuid $guid"
