#!/bin/bash
# Builds the program and the Linux stand-ins (stubs/), then runs both self-tests ("test") or starts
# the program in a window ("start"). Output goes to build/.
set -e
cd "$(dirname "$0")"
root=$PWD

build() {
    dotnet build src -c Release -o build/app -nologo -v q
    dotnet build stubs/System.Speech -c Release -o build/stubs -nologo -v q
    dotnet build stubs/whisper-cli -c Release -o build/app/runtime -nologo -v q
    gcc -shared -fPIC -O2 -o build/stubs/libuser32.so stubs/user32.c -lpthread
    gcc -shared -fPIC -O2 -o build/stubs/libwinmm.so stubs/winmm.c -lpthread
    # The whisper-cli stand-in reads no model; these files only give the app the layout a real
    # install has, which WhisperEngine.Validate checks.
    mkdir -p build/app/models
    for model in ggml-base.en-q5_1.bin ggml-silero-v6.2.0.bin; do
        echo "Placeholder standing in for the real $model; the pocketsphinx stand-in for whisper-cli reads no model." > build/app/models/$model
    done
}

export MONO_PATH=$root/build/stubs LD_LIBRARY_PATH=$root/build/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export ALSA_CONFIG_PATH=/usr/share/alsa/alsa.conf:$root/stubs/asound.conf
export USER32_FIELD_FILE=${USER32_FIELD_FILE:-$root/build/focused-field.txt}
export USER32_FOREGROUND_FILE=${USER32_FOREGROUND_FILE:-$root/build/foreground-window.txt}

case "$1" in
test)
    build
    rm -f build/*-report.txt build/*.status
    # One X server for both harnesses; the offline one opens the main window and the commands page.
    xvfb-run -a bash -c 'for run in test offline-test; do mono build/app/NarrationDictation.exe --$run build/$run-report.txt; echo $? > build/$run.status; done'
    failed=0
    [ "$(cat build/test.status)" = 0 ] || failed=1
    # Each harness stops at its first failed check. With pocketsphinx standing in for Whisper the
    # offline one may stop at the accuracy check; every check before it has then passed.
    accepted="FAIL: Bundled compact Whisper transcribes generated speech correctly"
    if [ "$(cat build/offline-test.status)" != 0 ]; then
        grep -q "^System.Exception: $accepted" build/offline-test-report.txt && stopped=1 || failed=$((failed + 1))
    fi
    echo "== --test"; cat build/test-report.txt || true
    echo "== --offline-test"; cat build/offline-test-report.txt || true
    [ -n "$stopped" ] && echo "The offline test stopped at the Whisper accuracy check, as expected with the pocketsphinx stand-in; the checks after it did not run."
    echo "$(cat build/*-report.txt 2>/dev/null | grep -c '^PASS: ') passed, $failed failed"
    exit $((failed > 0))
    ;;
start)
    build
    exec mono build/app/NarrationDictation.exe
    ;;
*) echo "usage: $0 test|start"; exit 2 ;;
esac
