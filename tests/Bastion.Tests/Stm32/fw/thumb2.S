@ ARMv7-M encodings with results worked out by hand (each "@ n:" below is check n, stored at
@ 0x20000000 + 4 * (n - 1)), then a PendSV taken inside an IT block and SysTick under BASEPRI.
@ Built by build.sh; the test compares the words and expects the stop at bkpt #1.
    .syntax unified
    .thumb
    .equ results, 0x20000000
    .equ cell, 0x20000100
    .equ counts, 0x20000104
    .equ scratch, 0x20000200

    .section .vectors, "a"
    .word 0x20005000, reset + 1, fault + 1, fault + 1, fault + 1, fault + 1, fault + 1, 0
    .word 0, 0, 0, fault + 1, fault + 1, 0, pendsv + 1, systick + 1

    .text
    .thumb_func
fault:
    bkpt #2
    .thumb_func
pendsv:                           @ counts, and leaves the flags NE
    ldr r0, =counts
    ldr r3, [r0]
    adds r3, #1
    str r3, [r0]
    cmp r3, #100
    bx lr
    .thumb_func
systick:
    ldr r0, =counts + 2
    ldrh r3, [r0]
    adds r3, #1
    strh r3, [r0]
    bx lr

    .thumb_func
reset:
    ldr r11, =results
    movw r1, #300
    ssat r2, #8, r1
    str r2, [r11], #4            @ 1: 127 (post-index)
    movw r1, #0xFED4
    movt r1, #0xFFFF             @ -300
    ssat r2, #8, r1
    str r2, [r11], #4            @ 2: -128
    movw r1, #0x5678
    movt r1, #0x1234
    ssat r2, #16, r1, asr #4
    str r2, [r11], #4            @ 3: 32767
    movw r1, #300
    usat r2, #8, r1
    str r2, [r11], #4            @ 4: 255
    mvn r1, #4
    usat r2, #8, r1
    str r2, [r11], #4            @ 5: 0
    movs r1, #100
    usat r2, #10, r1, lsl #2
    str r2, [r11], #4            @ 6: 400
    movw r1, #0xF80
    sbfx r2, r1, #4, #8
    str r2, [r11], #4            @ 7: -8
    ubfx r2, r1, #4, #8
    str r2, [r11], #4            @ 8: 248
    mov r2, #-1
    movw r1, #0xABC
    bfi r2, r1, #8, #12
    str r2, [r11], #4            @ 9: 0xFFFABCFF
    bfc r2, #0, #4
    str r2, [r11], #4            @ 10: 0xFFFABCF0
    movw r1, #0x5678
    movt r1, #0x1234
    rbit r2, r1
    str r2, [r11], #4            @ 11: 0x1E6A2C48
    rev.w r2, r1
    str r2, [r11], #4            @ 12: 0x78563412
    rev16.w r2, r1
    str r2, [r11], #4            @ 13: 0x34127856
    movw r1, #0x80FF
    revsh.w r2, r1
    str r2, [r11], #4            @ 14: 0xFFFFFF80
    @ exclusives
    ldr r0, =cell
    movs r1, #42
    str r1, [r0]
    ldrex r1, [r0]
    adds r1, #5
    strex r2, r1, [r0]
    str r2, [r11], #4            @ 15: 0
    strex r2, r1, [r0]
    str r2, [r11], #4            @ 16: 1
    ldrex r1, [r0]
    clrex
    strex r2, r1, [r0]
    str r2, [r11], #4            @ 17: 1
    ldr r1, [r0]
    str r1, [r11], #4            @ 18: 47 (42 + 5)
    ldrexb r1, [r0]
    strexb r2, r1, [r0, #0]
    add r2, r2, r1, lsl #8
    str r2, [r11], #4            @ 19: 47 << 8 = 0x2F00
    @ long multiplies
    mov r4, #-1
    movs r5, #0
    mvn r6, #1                   @ -2
    movs r7, #3
    smlal r4, r5, r6, r7
    str r4, [r11], #4            @ 20: 0xFFFFFFF9
    str r5, [r11], #4            @ 21: 0
    movs r4, #1
    movs r5, #0
    mov r6, #-1
    umlal r4, r5, r6, r6
    str r4, [r11], #4            @ 22: 2
    str r5, [r11], #4            @ 23: 0xFFFFFFFE
    smull r4, r5, r6, r6
    str r4, [r11], #4            @ 24: 1
    str r5, [r11], #4            @ 25: 0
    movs r1, #7
    movs r2, #3
    movs r3, #100
    mls r4, r1, r2, r3
    str r4, [r11], #4            @ 26: 79
    @ division edge cases
    movs r2, #0
    udiv r3, r1, r2
    str r3, [r11], #4            @ 27: 0
    mov r1, #0x80000000
    mov r2, #-1
    sdiv r3, r1, r2
    str r3, [r11], #4            @ 28: 0x80000000
    @ RRX and carry
    movs r1, #2
    mov r2, #0x20000000
    msr APSR_nzcvq, r2           @ C = 1
    rrxs r3, r1
    mrs r4, APSR
    str r3, [r11], #4            @ 29: 0x80000001
    lsr r4, r4, #28
    str r4, [r11], #4            @ 30: 8 (N set, C clear)
    @ shifts by register, >= 32
    movw r1, #1
    movt r1, #0x8000
    movs r2, #33
    lsls.w r3, r1, r2
    mrs r4, APSR
    orr r3, r3, r4, lsr #28
    str r3, [r11], #4            @ 31: 4 (Z only: result 0, C 0)
    movs r2, #32
    lsrs.w r3, r1, r2
    mrs r4, APSR
    orr r3, r3, r4, lsr #28
    str r3, [r11], #4            @ 32: 6 (Z and C from bit 31)
    asr.w r3, r1, #32
    str r3, [r11], #4            @ 33: -1
    ands r3, r1, #0xFF000000
    mrs r4, APSR
    lsr r4, r4, #28
    str r4, [r11], #4            @ 34: 0xA (N, C from the rotated immediate)
    @ IT blocks keep the flags of 16-bit ops
    cmp r1, r1
    ittt eq
    moveq r3, #1
    addeq r3, #1
    addeq r3, #1
    str r3, [r11], #4            @ 35: 3
    movs r2, #5
    cmp r2, #6
    itete lt
    movlt r3, #10
    movge r3, #20
    addlt r3, r3, #1
    addge r3, r3, #100
    str r3, [r11], #4            @ 36: 11
    @ TBH
    movs r0, #2
    tbh [pc, r0, lsl #1]
1:  .hword (2f - 1b) / 2, (3f - 1b) / 2, (4f - 1b) / 2
2:  movs r3, #1
    b 5f
3:  movs r3, #2
    b 5f
4:  movs r3, #3
5:  str r3, [r11], #4            @ 37: 3
    @ loads and stores: pre-index write-back, signed with shifted register, dual, multiple
    ldr r0, =table
    ldr r1, [r0, #8]!
    str r1, [r11], #4            @ 38: 0x33333333
    sub r2, r0, r11              @ keep r0
    movs r2, #1
    ldrsb.w r1, [r0, r2, lsl #2]
    str r1, [r11], #4            @ 39: sign of 0x80 byte at table+12 = -128
    ldrsh.w r1, [r0, #-6]
    str r1, [r11], #4            @ 40: halfword at table+2 = 0x8111 -> 0xFFFF8111
    ldr r0, =scratch
    movs r2, #7
    movs r3, #9
    strd r2, r3, [r0, #8]!
    ldrd r4, r5, [r0], #-8
    add r4, r4, r5, lsl #4
    str r4, [r11], #4            @ 41: 7 + 144 = 151
    ldr r1, =scratch
    sub r1, r0, r1
    str r1, [r11], #4            @ 42: 0
    movs r1, #1
    movs r2, #2
    movs r3, #3
    add r0, r0, #32
    stmdb r0!, {r1-r3}
    ldmia r0!, {r4-r6}
    add r4, r4, r5, lsl #4
    add r4, r4, r6, lsl #8
    str r4, [r11], #4            @ 43: 0x321
    ldr r1, =scratch
    sub r0, r0, r1
    str r0, [r11], #4            @ 44: 32
    @ unaligned word load, CLZ of 0, ORN/TEQ/CMN
    ldr r0, =table
    ldr r1, [r0, #1]
    str r1, [r11], #4            @ 45: 0x22811111 -> bytes 1..4 of table
    movs r1, #0
    clz r2, r1
    str r2, [r11], #4            @ 46: 32
    movs r1, #0xF0
    orn r2, r1, #0xFF
    str r2, [r11], #4            @ 47: 0xFFFFFFF0
    mov r2, #-5
    cmn r2, #5
    ite eq
    moveq r3, #1
    movne r3, #2
    str r3, [r11], #4            @ 48: 1
    teq r1, #0xF0
    ite eq
    moveq r3, #1
    movne r3, #2
    str r3, [r11], #4            @ 49: 1
    cbz r1, 6f
    movs r3, #7
    cbnz r3, 7f
6:  movs r3, #0
7:  str r3, [r11], #4            @ 50: 7
    @ a PendSV taken after the first instruction of an IT block: the rest of the block resumes with its flags
    ldr r0, =0xE000ED04
    mov r1, #0x10000000
    movs r2, #0
    cmp r2, #0
    ite eq
    streq r1, [r0]
    movne r2, #7
    str r2, [r11], #4            @ 51: 0
    ldr r3, =counts
    ldr r4, [r3]
    str r4, [r11], #4            @ 52: 1 (PendSV ran once)
    @ SysTick pended at priority 0x80 waits while BASEPRI is 0x80 and runs once it is lowered to 0
    ldr r0, =0xE000ED20
    mov r1, #0x80000000
    str r1, [r0]
    movs r1, #0x80
    msr basepri, r1
    ldr r0, =0xE000ED04
    mov r1, #0x04000000
    str r1, [r0]
    ldrh r4, [r3, #2]
    str r4, [r11], #4            @ 53: 0
    movs r1, #0
    msr basepri, r1
    ldrh r4, [r3, #2]
    str r4, [r11], #4            @ 54: 1
    bkpt #1
    .ltorg
    .align 2
table:  .word 0x81111111, 0x22222222, 0x33333333, 0x00000080
