// Uno, Arduino core: prints a greeting on USART0 at 9600 baud, then echoes every byte it reads
// (the interrupt-driven receive and transmit buffers of HardwareSerial).
#include <Arduino.h>

void setup()
{
    Serial.begin(9600);
    Serial.println("hello from the Uno");
}

void loop()
{
    if (Serial.available() > 0) Serial.write(Serial.read());
}
