// Leonardo, Arduino core: waits for the USB serial port to be opened, greets, then echoes every
// byte it reads over the USB CDC port.
#include <Arduino.h>

void setup()
{
    Serial.begin(9600);
    while (!Serial) { }
    Serial.println("hello from the Leonardo");
}

void loop()
{
    if (Serial.available() > 0) Serial.write(Serial.read());
}
