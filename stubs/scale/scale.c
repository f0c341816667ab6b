/* Stand-in for the scale on a serial port: socat runs it on the far end of a pseudo-terminal.
 * On 0x02 it takes six price digits (kopecks, least significant first); on 0x03 it answers the
 * weight in grams, the price and the sum (weight x price / 1000, half up), six digits each, least
 * significant first. 0x00 is skipped. Run: scale GRAMS; it prints each command to stderr. */
#include <stdio.h>
#include <stdlib.h>

static void put_digits(long value)
{
    for (int i = 0; i < 6; i++, value /= 10)
        putchar('0' + value % 10);
}

int main(int argc, char **argv)
{
    long grams = argc > 1 ? atol(argv[1]) : 0, price = 0;
    int c;
    while ((c = getchar()) != EOF) {
        if (c == 0x02) {
            price = 0;
            for (long unit = 1; unit <= 100000; unit *= 10)
                price += (getchar() - '0') * unit;
            fprintf(stderr, "scale: set price %ld kopecks\n", price);
        } else if (c == 0x03) {
            long sum = (grams * price + 500) / 1000;
            put_digits(grams);
            put_digits(price);
            put_digits(sum);
            fflush(stdout);
            fprintf(stderr, "scale: weight %ld g, price %ld, sum %ld kopecks\n", grams, price, sum);
        } else if (c != 0x00) {
            fprintf(stderr, "scale: unknown byte 0x%02x\n", c);
        }
    }
    return 0;
}
