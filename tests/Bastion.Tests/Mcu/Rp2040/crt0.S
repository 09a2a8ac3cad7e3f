/* Start-up for the test programs: the vector table (stack top, reset, the system handlers and the
   32 IRQs, every handler a weak alias of a bkpt as in the SDK), then .data copied, .bss cleared, main. */
.syntax unified
.cpu cortex-m0plus
.thumb

.macro vector name
    .word \name
    .weak \name
    .thumb_set \name, isr_default
.endm

.section .vectors, "a"
    .word __stack_top
    .word reset_handler
    vector NMI_Handler
    vector HardFault_Handler
    .rept 7
    .word isr_default
    .endr
    vector SVC_Handler
    .word isr_default, isr_default
    vector PendSV_Handler
    vector SysTick_Handler
    .rept 5
    .word isr_default
    .endr
    vector USBCTRL_Handler      /* IRQ 5 */
    .rept 14
    .word isr_default
    .endr
    vector UART0_Handler        /* IRQ 20 */
    .rept 11
    .word isr_default
    .endr

.text
.thumb_func
.global reset_handler
reset_handler:
    ldr r0, =__data_start
    ldr r1, =__data_end
    ldr r2, =__data_load
1:  cmp r0, r1
    bhs 2f
    ldm r2!, {r3}
    stm r0!, {r3}
    b 1b
2:  ldr r0, =__bss_start
    ldr r1, =__bss_end
    movs r2, #0
3:  cmp r0, r1
    bhs 4f
    stm r0!, {r2}
    b 3b
4:  bl main
5:  b 5b

.thumb_func
isr_default:
    bkpt #0
    b isr_default
