/* Core rules the job programs do not reach. Results go to SRAM for the test to read:
   0x20000100: APSR after each of twelve flag-setting operations;
   0x20000200: a log of exceptions nesting by priority (SVC from thread mode on the PSP, an IRQ that
               preempts it, a PendSV that waits for it), with the EXC_RETURN values and frames seen;
   0x20000300: GPIO_IN bit 3 read right after GP2 (wired to GP3) is driven high, then low. */
.syntax unified
.cpu cortex-m0plus
.thumb

.macro flags
    mrs r3, apsr
    stm r7!, {r3}
.endm

.macro log reg
    ldr r3, =0x20000000
    ldr r2, [r3]
    str \reg, [r2]
    adds r2, #4
    str r2, [r3]
.endm

.section .vectors, "a"
    .word 0x20040000, reset_handler + 1, hang + 1, hang + 1
    .word hang + 1, hang + 1, hang + 1, hang + 1, hang + 1, hang + 1, hang + 1
    .word svc + 1, hang + 1, hang + 1, pendsv + 1, hang + 1
    .word irq0 + 1

.text
.thumb_func
hang:
    bkpt #0

.thumb_func
.global reset_handler
reset_handler:
    ldr r7, =0x20000100
    movs r0, #1                 /* 0x7FFFFFFF + 1: overflow */
    lsls r0, #31
    subs r0, #1
    movs r1, #1
    adds r0, r0, r1
    flags
    movs r0, #0                 /* 0xFFFFFFFF + 1: carry, zero */
    mvns r0, r0
    adds r0, #1
    flags
    movs r0, #1                 /* 1 - 2: borrow */
    subs r0, #2
    flags
    movs r0, #1                 /* 0x80000000 - 1: overflow, no borrow */
    lsls r0, #31
    subs r0, #1
    flags
    movs r0, #1                 /* 5 - 3 - borrow = 1 */
    subs r0, #2
    movs r0, #5
    movs r1, #3
    sbcs r0, r1
    flags
    movs r1, #1                 /* 0x80000001 >> 32 (immediate 0): carry out of bit 31 */
    lsls r1, #31
    adds r1, #1
    lsrs r0, r1, #32
    flags
    movs r0, #1                 /* 0x80000000 >> 40 arithmetic: all ones, carry */
    lsls r0, #31
    movs r1, #40
    asrs r0, r1
    flags
    movs r0, #0                 /* shift by a register holding 0 keeps C */
    cmp r0, r0
    movs r1, #0
    movs r0, #3
    lsls r0, r1
    flags
    movs r0, #15                /* 0xF ror 4 */
    movs r1, #4
    rors r0, r1
    flags
    movs r0, #1                 /* MULS keeps C and V */
    lsls r0, #31
    subs r0, #1
    movs r0, #0
    movs r1, #5
    muls r0, r1
    flags
    movs r1, #1                 /* NEGS 0x80000000 */
    lsls r1, #31
    negs r0, r1
    flags
    movs r0, #0                 /* CMN 0xFFFFFFFF, 1 */
    mvns r0, r0
    movs r1, #1
    cmn r0, r1
    flags

    ldr r3, =0x20000000         /* the exception log */
    ldr r2, =0x20000200
    str r2, [r3]
    ldr r0, =0xE000ED1C         /* SVCall priority 0x80 */
    movs r1, #0x80
    lsls r1, #24
    str r1, [r0]
    ldr r0, =0xE000ED20         /* PendSV priority 0xC0 */
    movs r1, #0xC0
    lsls r1, #16
    str r1, [r0]
    ldr r0, =0xE000E400         /* IRQ 0 priority 0x40, enabled */
    movs r1, #0x40
    str r1, [r0]
    ldr r0, =0xE000E100
    movs r1, #1
    str r1, [r0]
    ldr r0, =0x20001000         /* thread mode on the process stack */
    msr psp, r0
    movs r0, #2
    msr control, r0
    isb
    svc #1
after_svc:
    movs r0, #'T'
    log r0
    mrs r0, control
    log r0
    mov r0, sp
    log r0

    ldr r0, =0x4000F000         /* RESETS (CLR alias): IO_BANK0 and PADS_BANK0 out of reset */
    ldr r1, =(1 << 5 | 1 << 8)
    str r1, [r0]
    ldr r0, =0x40014014         /* GPIO2_CTRL: SIO */
    movs r1, #5
    str r1, [r0]
    ldr r4, =0xD0000000
    movs r5, #4
    str r5, [r4, #0x24]         /* GPIO_OE_SET */
    ldr r6, =0x20000300
    str r5, [r4, #0x14]         /* GPIO_OUT_SET: GP2 high */
    ldr r0, [r4, #0x04]         /* GPIO_IN */
    lsrs r0, #3
    movs r1, #1
    ands r0, r1
    str r0, [r6]
    str r5, [r4, #0x18]         /* GPIO_OUT_CLR: GP2 low */
    ldr r0, [r4, #0x04]
    lsrs r0, #3
    ands r0, r1
    str r0, [r6, #4]
1:  wfi
    b 1b

.thumb_func
svc:
    movs r0, #'S'
    log r0
    mov r0, lr
    log r0
    mrs r0, psp                 /* the stacked return address is the instruction after the SVC */
    ldr r0, [r0, #24]
    ldr r1, =after_svc
    subs r0, r0, r1
    log r0
    ldr r0, =0xE000E200         /* pend IRQ 0: it preempts at once */
    movs r1, #1
    str r1, [r0]
    movs r0, #'s'
    log r0
    ldr r0, =0xE000ED04         /* pend PendSV: it waits for this handler to return */
    movs r1, #1
    lsls r1, #28
    str r1, [r0]
    movs r0, #'v'
    log r0
    bx lr

.thumb_func
irq0:
    movs r0, #'I'
    log r0
    mov r0, lr
    log r0
    bx lr

.thumb_func
pendsv:
    movs r0, #'P'
    log r0
    mov r0, lr
    log r0
    mrs r0, ipsr
    log r0
    bx lr
