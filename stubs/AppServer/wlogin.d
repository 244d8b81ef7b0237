# wlogin.d: startdialogen. Rader:
#   font id punkter flaggor familj          (flaggor: 2 fet, 4 kursiv)
#   color id röd grön blå
#   TYP id förälder flaggor(hex) typsnitt förgrund bakgrund bredd [nyckel=värde ...] [on=åtgärd] | text
# Nycklar: items=a;b (_ blir mellanslag), sel=n, checked, numeric, max=n.
# Åtgärder vid WM_COMMAND: echo:id, hide:id, load:program:flaggor, error:meddelande, close,
# reset (bryter förbindelsen utan svar), file:namn:bild-id:text-id (skickar en fil till webbmappen).
# $ARGS och $BACK i en text ersätts vid WM_INITDIALOG med argumenten och wParam.
font 1 200 2 Arial
font 2 60 4 Courier New
font 3 100 0 Verdana
color 1 200 0 0
color 2 255 255 200
color 3 0 0 160
TEXT 1 0 0 1 3 0 200 | Välkommen
TEXT 2 0 0 2 1 2 200 | Inloggad: $ARGS (tillbaka $BACK)
TEXT 3 0 40 3 0 0 200 | Högerställd
TEXT 4 0 20 3 0 0 200 | Centrerad
TEXT 5 0 400000 0 0 0 200 | Utan radbrytning,
TEXT 6 0 0 0 0 0 200 | Rad ett<BR>Rad två
TEXT 7 0 0 0 0 0 200 | Första raden\r\nAndra raden
TEXT 8 0 800 0 0 0 200 | @Hjälp,mobile.htm
TEXT 9 0 800 0 0 0 200 on=echo:90 | Klickbar text
TEXT 12 0 800 0 0 0 200 | @Skicka via länk,Link.aspx?LID=50
TEXT 10 0 1000 0 0 0 200 | 08-123 45 67
TEXT 11 0 1000 0 0 0 200 | ring mig
BITMAP 20 0 0 0 0 0 100 | bilder/logo.png,Logotyp
BITMAP 21 0 2000 0 0 0 100 on=echo:90 | bilder/logo.png,Klickbar bild
BITMAP 22 0 0 0 0 0 100 | bilder/logo.png,Ingen fil
DATA 10000 0 0 0 0 0 160 |
DATA 31 0 800 0 0 0 160 |
DATA 32 0 0 0 0 0 80 numeric max=6 |
EDITM 33 0 0 0 0 0 320 | Anteckning
COMBO 40 0 0 0 0 0 100 items=Stockholm;Göteborg;Malmö sel=1 |
CHECK 41 0 0 0 0 0 100 checked | Kom ihåg mig
LISTBOX 42 0 0 0 0 0 100 items=Rad_ett;Rad_två;Rad_tre on=echo:90 |
PUSH 50 0 0 0 0 0 80 on=echo:90 | Skicka
BITM3D 51 0 0 0 0 0 80 on=echo:90 | bilder/logo.png,OK
TEXT 60 0 0 0 0 0 200 | Grupp
TEXT 61 60 0 0 0 0 200 | I gruppen
TEXT 62 61 0 0 0 0 200 | Längst in
PUSH 52 0 0 0 0 0 80 on=hide:60 | Dölj gruppen
PUSH 63 0 0 0 0 0 80 on=hide:61 | Dölj undergruppen
PUSH 53 0 0 0 0 0 80 on=load:meny.d:0 | Meny
PUSH 54 0 0 0 0 0 80 on=load:info.d:4096 | Info
PUSH 55 0 0 0 0 0 80 on=error:Kunden finns inte | Fel
PUSH 56 0 0 0 0 0 80 on=close | Stäng
PUSH 57 0 0 0 0 0 80 on=reset | Bryt
PUSH 58 0 0 0 0 0 80 on=file:bild.svg:22:90 | Hämta fil
PUSH 59 0 0 0 0 0 80 on=file:..\x.svg:22:90 | Hämta fil utanför
TEXT 90 0 0 0 0 0 200 | Inget skickat
