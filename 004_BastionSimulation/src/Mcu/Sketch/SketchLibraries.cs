/*
 * Maps library identifiers used in sketches onto the simulator. IsObjectType decides whether a
 * type name declares a display or driver object, and Create builds the matching ISketchObject from
 * that name and its constructor arguments. TryConstant resolves library constants to values. Most
 * of these are integers. Font names instead become strings tagged "font:" or "gfxfont:" that carry
 * the full name. Arduino-style binary constants such as B1010 are parsed in place.
 */
using System;
using System.Text.RegularExpressions;

namespace Bastion.Simulation.Mcu.Sketch;

/// <summary>Library namespace entry points: Wire / SPI objects plus Arduino, Adafruit and U8g2 constants.</summary>
public static class SketchLibraries
{
    /// <summary>
    /// Besides the fixed names, U8G2_ and U8X8_ classes are recognised by prefix. The length test
    /// keeps shorter names such as U8G2_R0 (7 characters) and U8G2_MIRROR (11) out, and the _NONE
    /// test rejects U8X8_PIN_NONE.
    /// </summary>
    public static bool IsObjectType(string name)
    {
        return name switch
        {
            "LiquidCrystal_I2C" or "LiquidCrystal_PCF8574" or "LiquidCrystal" or "LedControl"
                or "Adafruit_SSD1306" or "Adafruit_SH1106G" or "Adafruit_ILI9341" or "Adafruit_SH110X"
                or "Adafruit_ST7735" or "Adafruit_ST7789" => true,
            _ => (name.StartsWith("U8G2_", StringComparison.Ordinal) && name.Length > 12)
                 || (name.StartsWith("U8X8_", StringComparison.Ordinal) && name.Length > 12 && !name.EndsWith("_NONE", StringComparison.Ordinal)),
        };
    }

    public static ISketchObject Create(string type, Val[] a, SketchProgram it, int line)
    {
        // The two LiquidCrystal I2C names share one class, with a flag for the PCF8574 form. The
        // SH1106G and SH110X names share the SSD1306 class with sh110x set. Any name not listed
        // goes to U8x8Object when it starts with U8X8_, and to U8g2Object otherwise, with no
        // further check of the name.
        return type switch
        {
            "LiquidCrystal_I2C" or "LiquidCrystal_PCF8574" => new LiquidCrystalI2cObject(it, a, type == "LiquidCrystal_PCF8574", line),
            "LiquidCrystal" => new LiquidCrystalParallelObject(it, a, line),
            "LedControl" => new LedControlObject(it, a, line),
            "Adafruit_SSD1306" => new AdafruitDisplayObject(it, a, sh110x: false, line),
            "Adafruit_SH1106G" or "Adafruit_SH110X" => new AdafruitDisplayObject(it, a, sh110x: true, line),
            "Adafruit_ILI9341" or "Adafruit_ST7735" or "Adafruit_ST7789" => new AdafruitTftObject(it, type, a, line),
            _ => type.StartsWith("U8X8_", StringComparison.Ordinal) ? (ISketchObject)new U8x8Object(it, type, a, line) : new U8g2Object(it, type, a, line),
        };
    }

    public static bool TryConstant(string name, out Val value)
    {
        switch (name)
        {
            // Bus objects resolve to bus indexes: Wire and SPI are 0, and the second buses are 1.
            case "Wire" or "SPI":
                value = Val.Int(0);
                return true;
            case "SPI1" or "Wire1":
                value = Val.Int(1);
                return true;
            // Monochrome colour codes shared by the plain, SSD1306 and SH110X spellings: black 0,
            // white 1, inverse 2.
            case "BLACK" or "SSD1306_BLACK" or "SH110X_BLACK":
                value = Val.Int(0);
                return true;
            case "WHITE" or "SSD1306_WHITE" or "SH110X_WHITE":
                value = Val.Int(1);
                return true;
            case "SSD1306_INVERSE" or "INVERSE" or "SH110X_INVERSE":
                value = Val.Int(2);
                return true;
            // VCC-source selectors for the SSD1306 object.
            case "SSD1306_EXTERNALVCC":
                value = Val.Int(1);
                return true;
            case "SSD1306_SWITCHCAPVCC":
                value = Val.Int(2);
                return true;
            // 0x3C is the 7-bit I2C address, the same default that U8x8Object starts with.
            case "SSD1306_I2C_ADDRESS":
                value = Val.Int(0x3C);
                return true;
            // Raw SSD1306 controller command bytes by name. Several appear in U8x8Object's setup
            // sequence, for example 0xAE display off, 0xA8 multiplex ratio and 0xDA COM pins.
            case "SSD1306_MEMORYMODE":
                value = Val.Int(0x20);
                return true;
            case "SSD1306_COLUMNADDR":
                value = Val.Int(0x21);
                return true;
            case "SSD1306_PAGEADDR":
                value = Val.Int(0x22);
                return true;
            case "SSD1306_SETCONTRAST":
                value = Val.Int(0x81);
                return true;
            case "SSD1306_CHARGEPUMP":
                value = Val.Int(0x8D);
                return true;
            case "SSD1306_SEGREMAP":
                value = Val.Int(0xA0);
                return true;
            case "SSD1306_DISPLAYALLON_RESUME":
                value = Val.Int(0xA4);
                return true;
            case "SSD1306_DISPLAYALLON":
                value = Val.Int(0xA5);
                return true;
            case "SSD1306_NORMALDISPLAY":
                value = Val.Int(0xA6);
                return true;
            case "SSD1306_INVERTDISPLAY":
                value = Val.Int(0xA7);
                return true;
            case "SSD1306_SETMULTIPLEX":
                value = Val.Int(0xA8);
                return true;
            case "SSD1306_DISPLAYOFF":
                value = Val.Int(0xAE);
                return true;
            case "SSD1306_DISPLAYON":
                value = Val.Int(0xAF);
                return true;
            case "SSD1306_COMSCANINC":
                value = Val.Int(0xC0);
                return true;
            case "SSD1306_COMSCANDEC":
                value = Val.Int(0xC8);
                return true;
            case "SSD1306_SETDISPLAYOFFSET":
                value = Val.Int(0xD3);
                return true;
            case "SSD1306_SETDISPLAYCLOCKDIV":
                value = Val.Int(0xD5);
                return true;
            case "SSD1306_SETPRECHARGE":
                value = Val.Int(0xD9);
                return true;
            case "SSD1306_SETCOMPINS":
                value = Val.Int(0xDA);
                return true;
            case "SSD1306_SETVCOMDETECT":
                value = Val.Int(0xDB);
                return true;
            case "SSD1306_SETSTARTLINE":
                value = Val.Int(0x40);
                return true;
            // Scroll control commands; 0x2E, which stops scrolling, is also sent by U8x8Object's
            // setup.
            case "SSD1306_DEACTIVATE_SCROLL":
                value = Val.Int(0x2E);
                return true;
            case "SSD1306_ACTIVATE_SCROLL":
                value = Val.Int(0x2F);
                return true;
            // 16-bit colours for the TFT drivers, packed as 5 red, 6 green and 5 blue bits, so red
            // is 0xF800, green 0x07E0 and blue 0x001F. Each of these colours has ILI9341, ST77XX
            // and ST7735 spellings with the same value.
            case "ILI9341_BLACK" or "ST77XX_BLACK" or "ST7735_BLACK":
                value = Val.Int(0x0000);
                return true;
            case "ILI9341_WHITE" or "ST77XX_WHITE" or "ST7735_WHITE":
                value = Val.Int(0xFFFF);
                return true;
            case "ST77XX_RED" or "ST7735_RED" or "ILI9341_RED":
                value = Val.Int(0xF800);
                return true;
            case "ILI9341_GREEN" or "ST77XX_GREEN" or "ST7735_GREEN":
                value = Val.Int(0x07E0);
                return true;
            case "ILI9341_BLUE" or "ST77XX_BLUE" or "ST7735_BLUE":
                value = Val.Int(0x001F);
                return true;
            case "ILI9341_CYAN" or "ST77XX_CYAN" or "ST7735_CYAN":
                value = Val.Int(0x07FF);
                return true;
            case "ILI9341_MAGENTA" or "ST77XX_MAGENTA" or "ST7735_MAGENTA":
                value = Val.Int(0xF81F);
                return true;
            case "ST77XX_YELLOW" or "ST7735_YELLOW" or "ILI9341_YELLOW":
                value = Val.Int(0xFFE0);
                return true;
            case "ST77XX_ORANGE" or "ST7735_ORANGE" or "ILI9341_ORANGE":
                value = Val.Int(0xFC00);
                return true;
            // The colours from here on exist only under the ILI9341 prefix.
            case "ILI9341_NAVY":
                value = Val.Int(0x000F);
                return true;
            case "ILI9341_DARKGREEN":
                value = Val.Int(0x03E0);
                return true;
            case "ILI9341_DARKCYAN":
                value = Val.Int(0x03EF);
                return true;
            case "ILI9341_MAROON":
                value = Val.Int(0x7800);
                return true;
            case "ILI9341_PURPLE":
                value = Val.Int(0x780F);
                return true;
            case "ILI9341_OLIVE":
                value = Val.Int(0x7BE0);
                return true;
            case "ILI9341_LIGHTGREY":
                value = Val.Int(0xC618);
                return true;
            case "ILI9341_DARKGREY":
                value = Val.Int(0x7BEF);
                return true;
            case "ILI9341_GREENYELLOW":
                value = Val.Int(0xAFE5);
                return true;
            case "ILI9341_PINK":
                value = Val.Int(0xFC18);
                return true;
            // Tab variants for ST7735 setup; REDTAB and 144GREENTAB share the value 1, and no name
            // maps to 3.
            case "INITR_GREENTAB":
                value = Val.Int(0);
                return true;
            case "INITR_REDTAB" or "INITR_144GREENTAB":
                value = Val.Int(1);
                return true;
            case "INITR_BLACKTAB":
                value = Val.Int(2);
                return true;
            case "INITR_MINI160x80":
                value = Val.Int(4);
                return true;
            // Character-size flags for LiquidCrystal: 5x8 dots is 0, 5x10 is 4.
            case "LCD_5x8DOTS":
                value = Val.Int(0);
                return true;
            case "LCD_5x10DOTS":
                value = Val.Int(4);
                return true;
            // U8g2 rotations R0 to R3 are 0 to 3, with mirror as 4.
            case "U8G2_R0":
                value = Val.Int(0);
                return true;
            case "U8G2_R1":
                value = Val.Int(1);
                return true;
            case "U8G2_R2":
                value = Val.Int(2);
                return true;
            case "U8G2_R3":
                value = Val.Int(3);
                return true;
            case "U8G2_MIRROR":
                value = Val.Int(4);
                return true;
            // 255 is the no-pin value; IsObjectType keeps this name from being read as a type.
            case "U8X8_PIN_NONE":
                value = Val.Int(255);
                return true;
            // U8G2_DRAW_ALL is 15, with all four low bits set.
            case "U8G2_DRAW_ALL":
                value = Val.Int(15);
                return true;
        }

        // Any name with a u8g2_font_ or u8x8_font_ prefix resolves, without a list of known fonts;
        // the value is the string "font:" followed by the full name.
        if (name.StartsWith("u8g2_font_", StringComparison.Ordinal) || name.StartsWith("u8x8_font_", StringComparison.Ordinal))
        {
            value = Val.Str("font:" + name);
            return true;
        }

        // Adafruit GFX font names are matched by a Free prefix plus "pt7b" anywhere in the name,
        // and are tagged "gfxfont:".
        if (name.StartsWith("Free", StringComparison.Ordinal) && name.Contains("pt7b", StringComparison.Ordinal))
        {
            value = Val.Str("gfxfont:" + name);
            return true;
        }

        // Arduino binary constants B0 through B11111111: the digits after B are read in base 2, so
        // B1010 gives 10; nine or more digits do not match.
        if (BinaryConstant.IsMatch(name))
        {
            value = Val.Int(System.Convert.ToInt32(name[1..], 2));
            return true;
        }

        // Unknown names return false, with value set to Val.Zero to satisfy the out parameter.
        value = Val.Zero;
        return false;
    }

    /// <summary>
    /// Compiled once and shared; the anchors mean the whole name must be B followed by one to eight
    /// binary digits.
    /// </summary>
    private static readonly Regex BinaryConstant = new("^B[01]{1,8}$", RegexOptions.Compiled);
}
