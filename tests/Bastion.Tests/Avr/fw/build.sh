#!/bin/sh
# Rebuilds the test firmware in this folder: plain C with avr-gcc and avr-libc (Debian's gcc-avr,
# avr-libc), the *.cpp sketches against the Arduino AVR core of Debian's arduino-core-avr.
#   apt-get install gcc-avr avr-libc arduino-core-avr && sh build.sh
set -e
cd "$(dirname "$0")"
out=$(mktemp -d)
hex() { avr-objcopy -O ihex -R .eeprom "$out/$1.elf" "$1.hex"; }

while read name mcu extra; do
    avr-gcc -mmcu=$mcu -DF_CPU=16000000UL -Os -o "$out/$name.elf" $name.c $extra
    hex $name
done <<END
blink atmega328p
adc_lcd atmega328p
ws2812 atmega328p
mega_far atmega2560 -Wl,--section-start=.fartable=0x10000 -Wl,--section-start=.fartext=0x10100
END

avr=/usr/share/arduino/hardware/arduino/avr
for s in blink_millis:atmega328p:standard:UNO serial_echo:atmega328p:standard:UNO leonardo_serial:atmega32u4:leonardo:LEONARDO; do
    IFS=: read name mcu variant board <<END
$s
END
    flags="-mmcu=$mcu -DF_CPU=16000000L -DARDUINO=10819 -DARDUINO_AVR_$board -DARDUINO_ARCH_AVR -DUSB_VID=0x2341 -DUSB_PID=0x8036
        -I$avr/cores/arduino -I$avr/variants/$variant -Os -w -ffunction-sections -fdata-sections -flto"
    # The core goes into an archive, so only the parts the sketch uses are linked (as the IDE does).
    # WString.cpp is left out: these sketches use no String, and it needs a newer compiler.
    rm -f "$out/core.a"
    for f in $avr/cores/arduino/*.c $(ls $avr/cores/arduino/*.cpp | grep -v WString) $avr/cores/arduino/*.S $name.cpp; do
        o="$out/$name-$(basename $f).o"
        case $f in
            *.cpp) avr-g++ $flags '-DUSB_MANUFACTURER="Arduino"' '-DUSB_PRODUCT="Leonardo"' -std=gnu++11 -fno-exceptions \
                       -fno-threadsafe-statics -fpermissive -c $f -o $o ;;
            *.c) avr-gcc $flags -std=gnu11 -c $f -o $o ;;
            *.S) avr-gcc $flags -x assembler-with-cpp -c $f -o $o ;;
        esac
        [ $f = $name.cpp ] || avr-gcc-ar rcs "$out/core.a" $o
    done
    avr-gcc -mmcu=$mcu -Os -flto -fuse-linker-plugin -Wl,--gc-sections -o "$out/$name.elf" $o "$out/core.a" -lm
    hex $name
done
rm -r "$out"
