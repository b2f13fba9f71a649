#!/usr/bin/env bash
# Stand-in for the game maker's install: registers, in Mono's file-based registry,
# the three values that SystemData.VX reads, pointing at this folder:
#   HKLM SOFTWARE\Enterbrain\RPGVX         ApplicationPath = stubs/ (holds the placeholder RPGVX.exe)
#   HKLM SOFTWARE\Enterbrain\RGSS2\RTP     RPGVX           = stubs/RTP (the empty runtime package)
#   HKCU Software\Enterbrain\RPGVX         BaseLocation    = the projects folder ($1, default ~/RPGVX)
# HKLM lives under $MONO_REGISTRY_PATH/LocalMachine (default /etc/mono/registry),
# HKCU under ~/.mono/registry/CurrentUser; Mono keeps key names in lower case.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
projects=$(mkdir -p "${1:-$HOME/RPGVX}" && cd "${1:-$HOME/RPGVX}" && pwd)
machine=${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine
user=$HOME/.mono/registry/CurrentUser

# register KEYDIR NAME VALUE: writes one string value into a key's values.xml
register() {
	mkdir -p "$1"
	printf '<values>\n<value name="%s" type="string">%s</value>\n</values>\n' "$2" "$3" > "$1/values.xml"
}

register "$machine/software/enterbrain/rpgvx" ApplicationPath "$here"
register "$machine/software/enterbrain/rgss2/rtp" RPGVX "$here/RTP"
register "$user/software/enterbrain/rpgvx" BaseLocation "$projects"
