// Uno, Arduino core: the built-in LED blinks at 100 ms on / 100 ms off through delay(), which
// counts Timer0's overflow interrupt (millis/micros).
#include <Arduino.h>

void setup() { pinMode(LED_BUILTIN, OUTPUT); }

void loop()
{
    digitalWrite(LED_BUILTIN, HIGH);
    delay(100);
    digitalWrite(LED_BUILTIN, LOW);
    delay(100);
}
