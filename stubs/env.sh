# Sourced by start.sh and test.sh: installs the Debian packages, builds the stand-ins of this
# folder into stubs/bin (libuser32.so, PresentationCore.dll, PresentationFramework.dll), starts
# Xvfb (with the trayer tray host) when there is no display, and the web services stand-in.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
packages="mono-runtime mono-devel libmono-system-windows-forms4.0-cil libmono-system-net-http4.0-cil
  libgdiplus xvfb xauth trayer xdotool fonts-thai-tlwg ca-certificates-mono openssl curl gcc"
if ! dpkg -s $packages >/dev/null 2>&1; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null || return 1
fi

mkdir -p "$stubs/bin"
[ "$stubs/user32/user32.c" -nt "$stubs/bin/libuser32.so" ] &&
  gcc -shared -fPIC -O2 -o "$stubs/bin/libuser32.so" "$stubs/user32/user32.c"
[ "$stubs/wpf/PresentationCore.cs" -nt "$stubs/bin/PresentationCore.dll" ] &&
  mcs -nologo -target:library -r:WindowsBase.dll -out:"$stubs/bin/PresentationCore.dll" "$stubs/wpf/PresentationCore.cs"
[ "$stubs/wpf/PresentationFramework.cs" -nt "$stubs/bin/PresentationFramework.dll" ] &&
  mcs -nologo -target:library -r:WindowsBase.dll -r:"$stubs/bin/PresentationCore.dll" \
    -out:"$stubs/bin/PresentationFramework.dll" "$stubs/wpf/PresentationFramework.cs"
export MONO_PATH="$stubs/bin" LD_LIBRARY_PATH="$stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"

if [ -z "$DISPLAY" ]; then
  export DISPLAY=:${XVFB_DISPLAY:-77}
  if ! xdotool getdisplaygeometry >/dev/null 2>&1; then
    Xvfb "$DISPLAY" -screen 0 "${XVFB_SCREEN:-1280x720x24}" >/dev/null 2>&1 &
    sleep 1
    trayer --edge bottom --align right --widthtype request --height 24 >/dev/null 2>&1 &
  fi
fi

bash "$stubs/web/start.sh"
