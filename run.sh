#!/usr/bin/env bash
# Builds, tests and starts LightTranslate and Setup here, under Mono, with the stand-ins of stubs/.
#   ./run.sh build                     build out/ (both programs and Setup's files) and stubs/bin/
#   ./run.sh test                      build, then run the tests
#   ./run.sh LightTranslate [--mode]   start the tray app, or one of its modes (--demo, --self-test, ...),
#                                      building first when out/ holds no build
#   ./run.sh Setup                     start the installer
# The Windows parts Mono lacks come from stubs/bin on MONO_PATH and LD_LIBRARY_PATH. Without a
# display, Xvfb and trayer are started first, so the tray icon and its menu can be used.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
what=${1:-LightTranslate}
[ $# -gt 0 ] && shift

export MONO_PATH="$here/stubs/bin${MONO_PATH:+:$MONO_PATH}"
export LD_LIBRARY_PATH="$here/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"

build() {
    make -s -C "$here/stubs/user32"
    dotnet build "$here/LightTranslate.slnx" -nologo -v quiet
}

display() {
    [ -n "${DISPLAY:-}" ] && return
    export DISPLAY=:${XVFB_SCREEN:-71}
    Xvfb "$DISPLAY" -screen 0 1280x800x24 -nolisten tcp >/dev/null 2>&1 &
    for _ in $(seq 50); do xdpyinfo >/dev/null 2>&1 && break; sleep 0.1; done
    trayer --edge bottom --align right --widthtype request >/dev/null 2>&1 &
}

case "$what" in LightTranslate|Setup) [ -f "$here/out/$what.exe" ] || build ;; esac

case "$what" in
    build) build ;;
    test)
        build
        display
        dotnet test "$here/tests/LightTranslate.Tests" --no-build -nologo "$@" ;;
    LightTranslate)
        display
        # As an install would: the runtime stand-in and its model file in runtime/, the model
        # pulled into models/ by that runtime.
        mkdir -p "$here/out/runtime"
        cp "$here"/stubs/bin/ollama/{ollama.exe,ollama.exe.config,glossary.tsv} "$here/out/runtime/"
        if [ ! -d "$here/out/models" ]; then
            OLLAMA_HOST=127.0.0.1:11437 OLLAMA_MODELS="$here/out/models" mono "$here/out/runtime/ollama.exe" serve >/dev/null &
            pull=$!
            for _ in $(seq 100); do curl -sf http://127.0.0.1:11437/api/version >/dev/null && break; sleep 0.1; done
            curl -sf http://127.0.0.1:11437/api/pull -d '{"model":"qwen3:4b-instruct-2507-q4_K_M"}' >/dev/null
            kill $pull
        fi
        exec mono "$here/out/LightTranslate.exe" "$@" ;;
    Setup)
        display
        exec mono "$here/out/Setup.exe" "$@" ;;
    *) echo "usage: $0 build | test | LightTranslate [--mode] | Setup" >&2; exit 2 ;;
esac
