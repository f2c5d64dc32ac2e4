# The catalogue read by ParticleProperties.Load (format described at the top of ParticleProperties.cs).

# Tuning
set ElvesEnabled | true
set EnableMouse | false
set LockScroll | false
set EditFountains | false
set EditToolMode | false
set SaveStatic_NoParticles | false
set DebugStaticArtifacts | false
set RetouchFrames | 30
set ArtifactLimit | 250
set Weather | Snow
set WeatherSeverity | 4
set CloseZoom | 0.45
set ParticleFloor | -1050

# Particle types: id | name | colour | behaviour
particle 0 | Nothing | 0,0,0,0 | gravity=0
particle 1 | Flame | 255,170,40,255 | fire gravity=-0.4 drag=0.85 jitter=60 life=50 size=10
particle 2 | Vine | 50,160,50,255 | solid size=5
particle 3 | Water | 70,120,255,210 | liquid drag=0.9 size=5
particle 4 | Oil | 100,70,35,230 | liquid drag=0.88 size=5
particle 5 | Wax | 245,235,205,255 | solid size=5
particle 6 | Torch | 255,100,0,255 | solid fire size=6
particle 7 | Metal | 150,150,165,255 | solid size=5
particle 8 | Seed | 190,160,90,255 | drag=0.9 size=4
particle 9 | Wet Icing | 255,255,255,255 | liquid drag=0.9 sets=13 size=6
particle 10 | Super Stars | 255,255,160,255 | gravity=0 drag=0.9 jitter=30 life=80 size=9
particle 11 | Gloop | 120,200,60,230 | liquid gravity=0.5 drag=0.8 size=6
particle 12 | Acid | 170,255,60,220 | liquid drag=0.9 size=5
particle 13 | Icing | 255,255,255,255 | solid size=6
particle 14 | Stars | 255,240,130,255 | gravity=0 drag=0.88 jitter=15 life=60 size=8
particle 15 | Fairy Dust | 230,180,255,255 | gravity=0.05 drag=0.9 jitter=30 life=120 size=5
particle 16 | Doom Goo | 90,20,110,255 | solid size=6
particle 17 | Snow | 250,250,255,255 | gravity=0.6 drag=0.85 jitter=25 size=6
particle 18 | Naughty Confetti | 255,90,90,255 | gravity=0.2 drag=0.85 jitter=30 life=900 size=6
particle 19 | Nice Confetti | 90,200,255,255 | gravity=0.2 drag=0.85 jitter=30 life=900 size=6

# Reactions: type | next to | becomes | percent a frame
reaction Wax | Flame | Flame | 10
reaction Wax | Torch | Flame | 10
reaction Vine | Flame | Flame | 20
reaction Oil | Flame | Flame | 30
reaction Oil | Torch | Flame | 30
reaction Flame | Water | Nothing | 50
reaction Snow | Flame | Water | 20
reaction Snow | Torch | Water | 20
reaction Water | Vine | Vine | 5
reaction Seed | Water | Vine | 10
reaction Metal | Acid | Nothing | 5
reaction Wax | Acid | Nothing | 10
reaction Vine | Acid | Nothing | 10
reaction Icing | Acid | Nothing | 10
reaction Acid | Metal | Nothing | 5
reaction Water | Doom Goo | Doom Goo | 2

# Artifacts: name | image | size | candy type | colour | ability | tag and parameters
artifact Present1 | Holiday/Present1 | 130,120 | Present | Red | Open | rock
artifact Present2 | Holiday/Present2 | 130,120 | Present | Green | Open | rock
artifact Present3 | Holiday/Present3 | 130,120 | Present | Orange | Open | rock
artifact Present4 | Holiday/Present4 | 130,120 | Present | Purple | Open | rock
artifact Present5 | Holiday/Present5 | 130,120 | Present | Blue | Open | rock
artifact Present6 | Holiday/Present6 | 130,120 | Present | Yellow | Open | rock
artifact Present7 | Holiday/Present7 | 130,120 | Present | White | Open | rock
artifact Present8 | Holiday/Present8 | 130,120 | Present | Black | Open | rock

artifact WhiteIcingBag | Holiday/IcingBag | 90,130 | Icing | White | None | rock
artifact GreenIcingBag | Holiday/IcingBagGreen | 90,130 | Icing | Green | None | rock
artifact PinkIcingBag | Holiday/IcingBagPink | 90,130 | Icing | Red | None | rock
artifact YellowIcingBag | Holiday/IcingBagYellow | 90,130 | Icing | Yellow | None | rock
artifact RainbowIcingBag | Holiday/IcingBagRainbow | 90,130 | Icing | Rainbow | None | rock
artifact GhostIcingBag | Holiday/IcingBagGhost | 90,130 | Icing | None | None | rock
artifact BlueIcingBag | Holiday/IcingBagBlue | 90,130 | Icing | Blue | None | rock
artifact PurpleIcingBag | Holiday/IcingBagPurple | 90,130 | Icing | Purple | None | rock
artifact RedIcingBag | Holiday/IcingBagRed | 90,130 | Icing | Red | None | rock
artifact BlackIcingBag | Holiday/IcingBagBlack | 90,130 | Icing | Black | None | rock
artifact EmptyIcing | Holiday/IcingBagEmpty | 90,130 | Unstickable | None | None | rock

artifact Green Nut Cracker | Holiday/NutCracker1 | 90,200 | Toy | Green | None | rock
artifact Red Nut Cracker | Holiday/NutCracker2 | 90,200 | Toy | Red | None | rock
artifact Winter Wand | Holiday/WinterWand | 60,200 | Toy | Blue | None | rock
artifact Holiday Candle | Holiday/HolidayCandle | 60,180 | Toy | Red | None | rock
artifact HolidayCandle | Holiday/HolidayCandle | 60,180 | Toy | Red | None | rock
artifact Vacuum | Holiday/Vacuum | 120,180 | Toy | None | None | rock

artifact Gumdrop Red | Holiday/GumdropRed | 60,55 | Candy | Red | None | rock bodytype=circle
artifact Gumdrop Yellow | Holiday/GumdropYellow | 60,55 | Candy | Yellow | None | rock bodytype=circle
artifact Gumdrop Green | Holiday/GumdropGreen | 60,55 | Candy | Green | None | rock bodytype=circle
artifact Gumdrop Purple | Holiday/GumdropPurple | 60,55 | Candy | Purple | None | rock bodytype=circle
artifact Big Gumdrop Red | Holiday/BigGumdropRed | 100,90 | BigCandy | Red | Bumper | rock bodytype=circle
artifact Big Gumdrop Yellow | Holiday/BigGumdropYellow | 100,90 | BigCandy | Yellow | Bumper | rock bodytype=circle
artifact Big Gumdrop Green | Holiday/BigGumdropGreen | 100,90 | BigCandy | Green | Bumper | rock bodytype=circle
artifact Big Gumdrop Purple | Holiday/BigGumdropPurple | 100,90 | BigCandy | Purple | Bumper | rock bodytype=circle
artifact Peppermint | Holiday/Peppermint | 70,70 | Candy | Red | None | rock bodytype=circle
artifact Peppermint Green | Holiday/PeppermintGreen | 70,70 | Candy | Green | None | rock bodytype=circle
artifact Candy Cane | Holiday/CandyCane | 60,150 | BigCandy | Red | None | rock
artifact Marshmallow | Holiday/Marshmallow | 80,70 | Candy | White | Bounce | rock
artifact Pink Marshmallow | Holiday/PinkMarshmallow | 80,70 | Candy | Red | Bounce | rock
artifact Pretzel Stick | Holiday/PretzelStick | 30,130 | Candy | Orange | None | rock
artifact Bean Green | Holiday/BeanGreen | 50,35 | Candy | Green | None | rock
artifact Bean Red | Holiday/BeanRed | 50,35 | Candy | Red | None | rock
artifact Bean Yellow | Holiday/BeanYellow | 50,35 | Candy | Yellow | None | rock
artifact Bean White | Holiday/BeanWhite | 50,35 | Candy | White | None | rock
artifact Bean Orange | Holiday/BeanOrange | 50,35 | Candy | Orange | None | rock
artifact Bean Purple | Holiday/BeanPurple | 50,35 | Candy | Purple | None | rock
artifact Pop | Holiday/Pop | 60,140 | Candy | Red | None | rock
artifact Pop2 | Holiday/Pop2 | 60,140 | Candy | Blue | None | rock
artifact Hard Candy | Holiday/HardCandy | 60,60 | Candy | Rainbow | None | rock bodytype=circle
artifact Candy Cherry | Holiday/CandyCherry | 50,50 | Candy | Red | None | rock bodytype=circle
artifact Candy Raspberry | Holiday/CandyRaspberry | 50,50 | Candy | Red | None | rock bodytype=circle
artifact Candy Blackberry | Holiday/CandyBlackberry | 50,50 | Candy | Black | None | rock bodytype=circle
artifact Liquorice | Holiday/Liquorice | 40,120 | Candy | Black | None | rock
artifact Chocolate Ball | Holiday/ChocolateBall | 60,60 | Candy | None | None | rock bodytype=circle
artifact White Foil | Holiday/WhiteFoil | 60,60 | Candy | White | Open | rock bodytype=circle
artifact Green Foil | Holiday/GreenFoil | 60,60 | Candy | Green | Open | rock bodytype=circle

artifact Nut1 | Holiday/Nut1 | 60,50 | NutShell | None | None | rock bodytype=circle
artifact Nut3 | Holiday/Nut3 | 60,50 | NutShell | None | None | rock bodytype=circle
artifact Acorn | Holiday/Acorn | 55,65 | NutShell | None | None | rock bodytype=circle
artifact Walnut | Holiday/Walnut | 70,65 | NutShell | None | None | rock bodytype=circle
artifact Peanut | Holiday/Peanut | 70,40 | NutShell | None | None | rock
artifact Walnut Nut | Holiday/WalnutNut | 50,45 | Nut | None | None | rock bodytype=circle
artifact Peanut Nut | Holiday/PeanutNut | 35,30 | Nut | None | None | rock bodytype=circle
artifact Opened Nut | Holiday/OpenedNut | 55,45 | Nut | None | None | rock bodytype=circle

artifact Ornament | Holiday/Ornament | 70,80 | Ornament | Blue | Open | rock bodytype=circle
artifact Ornament1 | Holiday/Ornament1 | 70,80 | Ornament | Red | Open | rock bodytype=circle
artifact Ornament2 | Holiday/Ornament2 | 70,80 | Ornament | Red | Open | rock bodytype=circle
artifact Ornament3 | Holiday/Ornament3 | 70,80 | Ornament | Green | Open | rock bodytype=circle
artifact Ornament4 | Holiday/Ornament4 | 70,80 | Ornament | Yellow | Open | rock bodytype=circle
artifact Confetti Box | Holiday/ConfettiBox | 80,80 | None | None | Open | rock
artifact Wreath | Holiday/Wreath | 150,150 | Ornament | Green | None | rock bodytype=circle
artifact Bow | Holiday/Bow | 100,70 | Ornament | Red | None | rock

artifact Gingerbread Man | Holiday/GingerbreadMan | 100,140 | GingerBread | None | None | rock
artifact Gingerbread Lady | Holiday/GingerbreadLady | 100,140 | GingerBread | None | None | rock
artifact Gingerbread Son | Holiday/GingerbreadSon | 80,110 | GingerBread | None | None | rock
artifact Gingerbread Daughter | Holiday/GingerbreadDaughter | 80,110 | GingerBread | None | None | rock
artifact Gingerbread Wall | Holiday/GingerbreadWall | 400,60 | GingerBread | None | None | rock isstatic=true
artifact Gingerbread Roof | Holiday/GingerbreadRoof | 300,40 | GingerBread | None | None | rock isstatic=true

artifact Star | Holiday/Star | 100,100 | Star | Yellow | Open | rock bodytype=circle
artifact Snowball | Holiday/Snowball | 60,60 | Unstickable | White | Snowball | rock bodytype=circle
artifact Coal | Holiday/Coal | 55,50 | None | Black | Coal | rock bodytype=circle

# Backgrounds: name | image | back colour
background Winter Wonderland | Holiday/WinterWonderland | 170,200,235
